-- zenvoTo database: tables, the stored procedures the application calls, and seed data.
-- Load with: mysql -u root < db/zenvoTo.sql   (drops and recreates the database)
DROP DATABASE IF EXISTS zenvoTo;
CREATE DATABASE zenvoTo CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'zenvoto'@'localhost' IDENTIFIED BY 'zenvoto';
CREATE USER IF NOT EXISTS 'zenvoto'@'127.0.0.1' IDENTIFIED BY 'zenvoto';
GRANT ALL ON zenvoTo.* TO 'zenvoto'@'localhost';
GRANT ALL ON zenvoTo.* TO 'zenvoto'@'127.0.0.1';
USE zenvoTo;

CREATE TABLE ExternalClicks (
  Id INT AUTO_INCREMENT PRIMARY KEY, Origin VARCHAR(5), Destination VARCHAR(5), DepartDate DATETIME, ReturnDate DATETIME NULL,
  Adt INT, Chd INT, Inf INT, jType CHAR(1), CabinClass VARCHAR(20), websiteId VARCHAR(50), User_IPadress VARCHAR(50), UserHit VARCHAR(50),
  CreatedOn DATETIME DEFAULT CURRENT_TIMESTAMP);

CREATE TABLE CacheGDS (
  Id INT AUTO_INCREMENT PRIMARY KEY, origin CHAR(3), destination CHAR(3), depDate VARCHAR(30), retDate VARCHAR(30), Class VARCHAR(10),
  adults INT, children INT, Infants INT, userHit VARCHAR(100), websiteId VARCHAR(30), gdsType CHAR(2) NULL, CreatedOn DATETIME DEFAULT CURRENT_TIMESTAMP);

CREATE TABLE Airline (AirlineCode VARCHAR(3) PRIMARY KEY, AirlineName VARCHAR(100));

CREATE TABLE Site (
  SaAccountNo VARCHAR(50) PRIMARY KEY, SiteId INT, SiteUrl VARCHAR(100), CompanyName VARCHAR(100), SeAppDomain VARCHAR(100), Admin_EmailId VARCHAR(100),
  ContactNo VARCHAR(30), sePaymentHandlerGateway VARCHAR(100), gdsUrl VARCHAR(200), termUrl VARCHAR(200));

CREATE TABLE SiteApi (
  Id INT AUTO_INCREMENT PRIMARY KEY, SaAccountNo VARCHAR(50), APIStatus VARCHAR(10), APIType VARCHAR(20), APIName VARCHAR(20), APIUserID VARCHAR(50),
  OriginalIpcc VARCHAR(20), APIUserName VARCHAR(50), APIPass VARCHAR(50), APIUrl VARCHAR(200), APICode VARCHAR(20));

-- markup rules: "0" in jType, DepartCode, ArrivalCode, CabinClass, AirlineCode, Country and PaxType matches anything
CREATE TABLE MarkupDetails (
  Id INT AUTO_INCREMENT PRIMARY KEY, Sa_AccountNo VARCHAR(50), jType CHAR(1) DEFAULT '0', TravelDateFrom DATE, TravelDateTo DATE,
  DepartCode VARCHAR(5) DEFAULT '0', ArrivalCode VARCHAR(5) DEFAULT '0', CabinClass VARCHAR(5) DEFAULT '0', AirlineCode VARCHAR(5) DEFAULT '0', Country VARCHAR(5) DEFAULT '0',
  bookingCode VARCHAR(30) DEFAULT '', ReturnBookingClass VARCHAR(30) DEFAULT '', PaxType VARCHAR(5) DEFAULT '0', markupType CHAR(1) DEFAULT 'F', Markup DECIMAL(18,2),
  StartingPrice DECIMAL(18,2) DEFAULT 0, EndingPrice DECIMAL(18,2) DEFAULT 0,
  DepartDurationCondition VARCHAR(2) DEFAULT '', DepartDurationInHours VARCHAR(10) DEFAULT '', ReturnDurationCondition VARCHAR(2) DEFAULT '', ReturnDurationInHours VARCHAR(10) DEFAULT '',
  DepartStopOverCondition VARCHAR(2) DEFAULT '', DepartStopOverCount VARCHAR(5) DEFAULT '', ReturnStopOverCondition VARCHAR(2) DEFAULT '', ReturnStopOverCount VARCHAR(5) DEFAULT '',
  PaxCondition VARCHAR(2) DEFAULT '', PaxCount VARCHAR(5) DEFAULT '', ReturnTravelDateFrom VARCHAR(20) DEFAULT '', ReturnTravelDateTo VARCHAR(20) DEFAULT '');

CREATE TABLE MarkupManage (Id INT AUTO_INCREMENT PRIMARY KEY, markupAmount DECIMAL(18,2), isMarkupOn TINYINT(1));

CREATE TABLE AirlineCodeShare (Id INT AUTO_INCREMENT PRIMARY KEY, Sa_AccountNo VARCHAR(50), airlineCode VARCHAR(3), airlineCode_codeShare VARCHAR(100));

CREATE TABLE InOutAirline (Id INT AUTO_INCREMENT PRIMARY KEY, Sa_AccountNo VARCHAR(50), departAirlineCode VARCHAR(100), returnAirlineCode VARCHAR(100));

-- offline fares (jType O, R, or Z for special journeys); a row with flights (d_ outbound, a_ return) is also offered as a database offer
CREATE TABLE OfflineFare (
  Id INT AUTO_INCREMENT PRIMARY KEY, AccountNo VARCHAR(50), jType CHAR(1), Depart VARCHAR(5), Destination VARCHAR(5), DateFrom DATE, DateTo DATE,
  CabinClassCode CHAR(1), AirlineCode VARCHAR(3), ViaPoint VARCHAR(10) DEFAULT '', BookingClass VARCHAR(30) DEFAULT '', RetBookingClass VARCHAR(30) DEFAULT '',
  PaxCondition VARCHAR(2) DEFAULT '', PaxCount INT DEFAULT 0, FareDays INT NULL, FareDaysCondition VARCHAR(2) DEFAULT '',
  Return_TravelDateFrom VARCHAR(20) DEFAULT '', Return_TravelDateTo VARCHAR(20) DEFAULT '',
  AdtFare DECIMAL(18,2), ChdFare DECIMAL(18,2) DEFAULT 0, InfFare DECIMAL(18,2) DEFAULT 0,
  d_airline_0 VARCHAR(3) DEFAULT '', d_flightNumber_0 VARCHAR(6) DEFAULT '', d_origin_0 VARCHAR(5) DEFAULT '', d_destination_0 VARCHAR(5) DEFAULT '',
  d_departTime_0 VARCHAR(5) DEFAULT '', d_arrivalTime_0 VARCHAR(5) DEFAULT '', d_equipment_0 VARCHAR(5) DEFAULT '', d_dayCount_0 VARCHAR(2) DEFAULT '',
  d_airline_1 VARCHAR(3) DEFAULT '', d_flightNumber_1 VARCHAR(6) DEFAULT '', d_origin_1 VARCHAR(5) DEFAULT '', d_destination_1 VARCHAR(5) DEFAULT '',
  d_departTime_1 VARCHAR(5) DEFAULT '', d_arrivalTime_1 VARCHAR(5) DEFAULT '', d_equipment_1 VARCHAR(5) DEFAULT '', d_dayCount_1 VARCHAR(2) DEFAULT '',
  a_airline_0 VARCHAR(3) DEFAULT '', a_flightNumber_0 VARCHAR(6) DEFAULT '', a_origin_0 VARCHAR(5) DEFAULT '', a_destination_0 VARCHAR(5) DEFAULT '',
  a_departTime_0 VARCHAR(5) DEFAULT '', a_arrivalTime_0 VARCHAR(5) DEFAULT '', a_equipment_0 VARCHAR(5) DEFAULT '', a_dayCount_0 VARCHAR(2) DEFAULT '',
  a_airline_1 VARCHAR(3) DEFAULT '', a_flightNumber_1 VARCHAR(6) DEFAULT '', a_origin_1 VARCHAR(5) DEFAULT '', a_destination_1 VARCHAR(5) DEFAULT '',
  a_departTime_1 VARCHAR(5) DEFAULT '', a_arrivalTime_1 VARCHAR(5) DEFAULT '', a_equipment_1 VARCHAR(5) DEFAULT '', a_dayCount_1 VARCHAR(2) DEFAULT '');

CREATE TABLE ProhibitedCarrier (Id INT AUTO_INCREMENT PRIMARY KEY, AccountNo VARCHAR(50), airlinecodes VARCHAR(3));

-- special journeys; also the permitted airlines by route
CREATE TABLE SpecialJourney (
  Id INT AUTO_INCREMENT PRIMARY KEY, AccountNo VARCHAR(50), Origin VARCHAR(100) DEFAULT '', Destination VARCHAR(100) DEFAULT '',
  OutboundCabinCode VARCHAR(5) DEFAULT '', InboundCabinCode VARCHAR(5) DEFAULT '', AirlineCode VARCHAR(100), SpecialReturnDays INT DEFAULT 30);

CREATE TABLE SpecialAirline (Id INT AUTO_INCREMENT PRIMARY KEY, AccountNo VARCHAR(50), CityCode VARCHAR(5), Airline VARCHAR(100));

CREATE TABLE PermittedCountry (Id INT AUTO_INCREMENT PRIMARY KEY, AccountNo VARCHAR(50), CountryCode VARCHAR(5));

DELIMITER //

-- the one-letter cabin (J, Y, F, P) of a cabin given either way (BIZ, ECO, FST, FLX as the services pass it)
CREATE FUNCTION CabinCode(cabin VARCHAR(5)) RETURNS CHAR(1) DETERMINISTIC
  RETURN CASE cabin WHEN 'BIZ' THEN 'J' WHEN 'ECO' THEN 'Y' WHEN 'FST' THEN 'F' WHEN 'FLX' THEN 'P' ELSE cabin END //

CREATE PROCEDURE Manage_ExternalClicks_MetaService(IN mode CHAR(2), IN Id INT, IN Origin VARCHAR(5), IN Destination VARCHAR(5), IN DepartDate DATETIME,
  IN ReturnDate DATETIME, IN Adt INT, IN Chd INT, IN Inf INT, IN jType CHAR(1), IN CabinClass VARCHAR(20), IN websiteId VARCHAR(50),
  IN User_IPadress VARCHAR(50), IN UserHit VARCHAR(50))
BEGIN
  IF mode = 'I' THEN
    INSERT INTO ExternalClicks (Origin, Destination, DepartDate, ReturnDate, Adt, Chd, Inf, jType, CabinClass, websiteId, User_IPadress, UserHit)
    VALUES (Origin, Destination, DepartDate, ReturnDate, Adt, Chd, Inf, jType, CabinClass, websiteId, User_IPadress, UserHit);
    SELECT * FROM ExternalClicks e WHERE e.Id = LAST_INSERT_ID();
  ELSE
    SELECT * FROM ExternalClicks e WHERE e.Id = Id;
  END IF;
END //

-- returns the newest identical search of the last 30 minutes (its userHit folder is the cache), then records this one
CREATE PROCEDURE CacheGDS_InsertSelect(IN origin CHAR(3), IN destination CHAR(3), IN depDate VARCHAR(30), IN retDate VARCHAR(30), IN Class VARCHAR(10),
  IN adults INT, IN children INT, IN Infants INT, IN userHit VARCHAR(100), IN websiteId VARCHAR(30), IN gdsType CHAR(2))
BEGIN
  SELECT c.userHit FROM CacheGDS c
  WHERE c.origin = origin AND c.destination = destination AND c.depDate = depDate AND c.retDate = retDate AND c.Class = Class
    AND c.adults = adults AND c.children = children AND c.Infants = Infants AND c.websiteId = websiteId
    AND c.CreatedOn > NOW() - INTERVAL 30 MINUTE
  ORDER BY c.Id DESC LIMIT 1;
  INSERT INTO CacheGDS (origin, destination, depDate, retDate, Class, adults, children, Infants, userHit, websiteId, gdsType)
  VALUES (origin, destination, depDate, retDate, Class, adults, children, Infants, userHit, websiteId, gdsType);
END //

CREATE PROCEDURE MarkupDetails_InsertDeleteSelect(IN Type CHAR(1), IN DepartCode VARCHAR(5), IN ArrivalCode VARCHAR(5), IN CabinClass VARCHAR(5),
  IN TravelDateFrom DATETIME, IN ReturnTravelDateFrom DATETIME, IN jType CHAR(1), IN Sa_AccountNo VARCHAR(50), IN DestinationCountry VARCHAR(50), IN AirlineCode VARCHAR(5))
BEGIN
  SELECT m.Id, CONCAT_WS(',', m.DepartCode, m.ArrivalCode, m.CabinClass, m.AirlineCode, m.Country) AS markupStr, m.bookingCode, m.ReturnBookingClass, m.PaxType,
    m.markupType, m.Markup, m.StartingPrice, m.EndingPrice, m.DepartDurationCondition, m.DepartDurationInHours, m.ReturnDurationCondition, m.ReturnDurationInHours,
    m.DepartStopOverCondition, m.DepartStopOverCount, m.ReturnStopOverCondition, m.ReturnStopOverCount, m.PaxCondition, m.PaxCount, m.ReturnTravelDateFrom, m.ReturnTravelDateTo
  FROM MarkupDetails m
  WHERE m.Sa_AccountNo = Sa_AccountNo AND m.jType IN ('0', IFNULL(jType, m.jType))
    AND DATE(TravelDateFrom) BETWEEN m.TravelDateFrom AND m.TravelDateTo
    AND m.DepartCode IN ('0', DepartCode) AND m.CabinClass IN ('0', CabinClass) AND m.Country IN ('0', DestinationCountry);
END //

CREATE PROCEDURE MarkupManage_SelectUpdate(IN Type CHAR(1), IN DepartCode VARCHAR(5), IN ArrivalCode VARCHAR(5), IN CabinClass VARCHAR(5),
  IN TravelDateFrom DATETIME, IN ReturnTravelDateFrom DATETIME, IN jType CHAR(1), IN Sa_AccountNo VARCHAR(50), IN DestinationCountry VARCHAR(50), IN AirlineCode VARCHAR(5))
BEGIN
  SELECT m.markupAmount, m.isMarkupOn FROM MarkupManage m ORDER BY m.Id LIMIT 1;
END //

CREATE PROCEDURE GetSiteDetails(IN Type CHAR(1), IN DepartCode VARCHAR(5), IN ArrivalCode VARCHAR(5), IN CabinClass VARCHAR(5),
  IN TravelDateFrom DATETIME, IN ReturnTravelDateFrom DATETIME, IN jType CHAR(1), IN Sa_AccountNo VARCHAR(50), IN DestinationCountry VARCHAR(50), IN AirlineCode VARCHAR(5))
BEGIN
  SELECT s.SiteId, s.SiteUrl, s.CompanyName, s.SeAppDomain, s.Admin_EmailId, s.ContactNo, s.SaAccountNo, a.APIStatus, a.APIType, a.APIName, a.APIUserID,
    a.OriginalIpcc, a.APIUserName, a.APIPass, a.APIUrl, a.APICode, s.sePaymentHandlerGateway, s.gdsUrl, s.termUrl
  FROM Site s JOIN SiteApi a ON a.SaAccountNo = s.SaAccountNo
  WHERE s.SaAccountNo = Sa_AccountNo ORDER BY a.Id;
END //

CREATE PROCEDURE getPermittedCountry(IN countryCode VARCHAR(5), IN accountNo VARCHAR(50))
BEGIN
  SELECT p.CountryCode FROM PermittedCountry p WHERE p.AccountNo = accountNo AND p.CountryCode = countryCode;
END //

CREATE PROCEDURE GetAirlineCodeShare(IN accountNo VARCHAR(50), IN departCode VARCHAR(5), IN arrivalCode VARCHAR(5))
BEGIN
  SELECT c.airlineCode, c.airlineCode_codeShare FROM AirlineCodeShare c WHERE c.Sa_AccountNo = accountNo;
END //

CREATE PROCEDURE GetInOutAirlineMaster(IN accountNo VARCHAR(50))
BEGIN
  SELECT i.departAirlineCode, i.returnAirlineCode FROM InOutAirline i WHERE i.Sa_AccountNo = accountNo;
END //

CREATE PROCEDURE GetOfflineDBfare(IN Depart VARCHAR(5), IN Destination VARCHAR(5), IN DateFrom DATETIME, IN CabinClassCode VARCHAR(5), IN AdtCount INT,
  IN ChdCount INT, IN InfCount INT, IN AccountNo VARCHAR(50), IN jType CHAR(1), IN Type CHAR(1))
BEGIN
  SELECT o.jType, o.AirlineCode AS `Airline Code`, o.ViaPoint, o.BookingClass, o.RetBookingClass, o.AdtFare, o.ChdFare, o.InfFare, o.PaxCondition, o.PaxCount,
    o.FareDays, o.FareDaysCondition, o.Return_TravelDateFrom, o.Return_TravelDateTo, o.AdtFare * AdtCount + o.ChdFare * ChdCount + o.InfFare * InfCount AS TotalPrice
  FROM OfflineFare o
  WHERE o.AccountNo = AccountNo AND o.Depart = Depart AND o.Destination = Destination AND o.CabinClassCode = CabinCode(CabinClassCode)
    AND DATE(DateFrom) BETWEEN o.DateFrom AND o.DateTo AND (o.jType = IFNULL(jType, 'O') OR o.jType = 'Z');
END //

CREATE PROCEDURE GetOfflineDbFareAirlineList(IN Depart VARCHAR(5), IN Destination VARCHAR(5), IN DateFrom DATETIME, IN CabinClassCode VARCHAR(5), IN AdtCount INT,
  IN ChdCount INT, IN InfCount INT, IN AccountNo VARCHAR(50), IN jType CHAR(1), IN Type CHAR(1))
BEGIN
  SELECT DISTINCT o.AirlineCode AS `Airline Code` FROM OfflineFare o
  WHERE o.AccountNo = AccountNo AND o.Depart = Depart AND o.Destination = Destination AND o.CabinClassCode = CabinCode(CabinClassCode)
    AND DATE(DateFrom) BETWEEN o.DateFrom AND o.DateTo;
END //

CREATE PROCEDURE GetOfflineDbFareAirlineDetail(IN Depart VARCHAR(5), IN Destination VARCHAR(5), IN DateFrom DATETIME, IN CabinClassCode VARCHAR(5), IN AdtCount INT,
  IN ChdCount INT, IN InfCount INT, IN AccountNo VARCHAR(50), IN jType CHAR(1), IN Type CHAR(1))
BEGIN
  SELECT o.Id AS `Offer ID`, o.AirlineCode AS `Airline Code`, o.CabinClassCode AS `Cabin Class Code`, o.jType, o.AdtFare AS Fare, o.ChdFare, o.InfFare,
    o.d_airline_0, o.d_flightNumber_0, o.d_origin_0, o.d_destination_0, o.d_departTime_0, o.d_arrivalTime_0, o.d_equipment_0, o.d_dayCount_0,
    o.d_airline_1, o.d_flightNumber_1, o.d_origin_1, o.d_destination_1, o.d_departTime_1, o.d_arrivalTime_1, o.d_equipment_1, o.d_dayCount_1,
    o.a_airline_0, o.a_flightNumber_0, o.a_origin_0, o.a_destination_0, o.a_departTime_0, o.a_arrivalTime_0, o.a_equipment_0, o.a_dayCount_0,
    o.a_airline_1, o.a_flightNumber_1, o.a_origin_1, o.a_destination_1, o.a_departTime_1, o.a_arrivalTime_1, o.a_equipment_1, o.a_dayCount_1
  FROM OfflineFare o
  WHERE o.AccountNo = AccountNo AND o.Depart = Depart AND o.Destination = Destination AND o.CabinClassCode = CabinCode(CabinClassCode)
    AND DATE(DateFrom) BETWEEN o.DateFrom AND o.DateTo AND o.jType = IFNULL(jType, 'O') AND o.d_airline_0 <> '';
END //

CREATE PROCEDURE GetProhibitedCarriersAirlineCodeList(IN Depart VARCHAR(5), IN Destination VARCHAR(5), IN DateFrom DATETIME, IN CabinClassCode VARCHAR(5), IN AdtCount INT,
  IN ChdCount INT, IN InfCount INT, IN AccountNo VARCHAR(50), IN jType CHAR(1), IN Type CHAR(1))
BEGIN
  SELECT p.airlinecodes FROM ProhibitedCarrier p WHERE p.AccountNo = AccountNo;
END //

CREATE PROCEDURE GetPermittedAirlineCodeList(IN Depart VARCHAR(5), IN Destination VARCHAR(5), IN DateFrom DATETIME, IN CabinClassCode VARCHAR(5), IN AdtCount INT,
  IN ChdCount INT, IN InfCount INT, IN AccountNo VARCHAR(50), IN jType CHAR(1), IN Type CHAR(1))
BEGIN
  SELECT s.Origin AS origin, s.Destination AS destination, s.AirlineCode AS airlineCode FROM SpecialJourney s WHERE s.AccountNo = AccountNo;
END //

CREATE PROCEDURE GetSepcialJourney(IN Depart VARCHAR(5), IN Destination VARCHAR(5), IN DateFrom DATETIME, IN CabinClassCode VARCHAR(5), IN AdtCount INT,
  IN ChdCount INT, IN InfCount INT, IN AccountNo VARCHAR(50), IN jType CHAR(1), IN Type CHAR(1))
BEGIN
  SELECT s.Origin, s.Destination, s.OutboundCabinCode, s.InboundCabinCode, s.AirlineCode, s.SpecialReturnDays FROM SpecialJourney s WHERE s.AccountNo = AccountNo;
END //

CREATE PROCEDURE GetAirlineCode(IN airlineCode VARCHAR(5))
BEGIN
  SELECT a.AirlineName FROM Airline a WHERE a.AirlineCode = airlineCode;
END //

CREATE PROCEDURE GetSpecialAirlineByCity(IN cityCode VARCHAR(5), IN accountNo VARCHAR(50))
BEGIN
  SELECT s.Airline FROM SpecialAirline s WHERE s.AccountNo = accountNo AND s.CityCode = cityCode;
END //

DELIMITER ;

-- seed data
INSERT INTO Airline VALUES ('BA', 'British Airways'), ('VS', 'Virgin Atlantic'), ('AA', 'American Airlines'), ('EK', 'Emirates'), ('AF', 'Air France'),
  ('AI', 'Air India'), ('SQ', 'Singapore Airlines'), ('KL', 'KLM'), ('LH', 'Lufthansa'), ('IB', 'Iberia'), ('CX', 'Cathay Pacific'), ('UA', 'United Airlines');

INSERT INTO Site (SaAccountNo, SiteId, SiteUrl, CompanyName, SeAppDomain, Admin_EmailId, ContactNo, sePaymentHandlerGateway, gdsUrl, termUrl) VALUES
  ('ZT1001', 1, 'www.zenvoto.example', 'zenvoTo JetCost', 'http://127.0.0.1:8090', 'admin@zenvoto.example', '+44 20 0000 0001', 'http://127.0.0.1:8090/pay', '', ''),
  ('ZT1002', 2, 'www.zenvoto.example', 'zenvoTo Fares', 'http://127.0.0.1:8090', 'admin@zenvoto.example', '+44 20 0000 0002', 'http://127.0.0.1:8090/pay', '', ''),
  ('ZT1003', 3, 'www.zenvoto.example', 'zenvoTo dCheck', 'http://127.0.0.1:8090', 'admin@zenvoto.example', '+44 20 0000 0003', 'http://127.0.0.1:8090/pay', '', ''),
  ('ZT1004', 4, 'www.zenvoto.example', 'zenvoTo Meta', 'http://127.0.0.1:8090', 'admin@zenvoto.example', '+44 20 0000 0004', 'http://127.0.0.1:8090/pay', '', ''),
  ('ZT1005', 5, 'www.zenvoto.example', 'zenvoTo JetRadar', 'http://127.0.0.1:8090', 'admin@zenvoto.example', '+44 20 0000 0005', 'http://127.0.0.1:8090/pay', '', '');

-- one Travelport API row per site; an empty APIUrl keeps the tpUrl setting
INSERT INTO SiteApi (SaAccountNo, APIStatus, APIType, APIName, APIUserID, OriginalIpcc, APIUserName, APIPass, APIUrl, APICode)
  SELECT SaAccountNo, 'Test', 'Flight', '1P', 'Universal API/uAPI0000000001', 'P7000001', 'Universal API/uAPI0000000001', 'tp-secret', '', '1P' FROM Site;

INSERT INTO MarkupManage (markupAmount, isMarkupOn) VALUES (0.00, 0);

-- per passenger markup on every route: adult 12.50, child 6.00, infant 2.00
INSERT INTO MarkupDetails (Sa_AccountNo, TravelDateFrom, TravelDateTo, PaxType, markupType, Markup)
  SELECT SaAccountNo, '2020-01-01', '2099-12-31', p.PaxType, 'F', p.Markup FROM Site
  CROSS JOIN (SELECT 'adt' AS PaxType, 12.50 AS Markup UNION ALL SELECT 'chd', 6.00 UNION ALL SELECT 'inf', 2.00) p;

-- an offline Emirates fare London - Dubai, cheaper than the online one; one-way it is also offered as a database offer
INSERT INTO OfflineFare (AccountNo, jType, Depart, Destination, DateFrom, DateTo, CabinClassCode, AirlineCode, AdtFare, ChdFare, InfFare,
  d_airline_0, d_flightNumber_0, d_origin_0, d_destination_0, d_departTime_0, d_arrivalTime_0, d_equipment_0, d_dayCount_0)
  SELECT SaAccountNo, 'O', 'LHR', 'DXB', '2020-01-01', '2099-12-31', 'Y', 'EK', 450.00, 340.00, 45.00, 'EK', '2', 'LHR', 'DXB', '14:15', '01:05', '388', '1' FROM Site;
INSERT INTO OfflineFare (AccountNo, jType, Depart, Destination, DateFrom, DateTo, CabinClassCode, AirlineCode, AdtFare, ChdFare, InfFare)
  SELECT SaAccountNo, 'R', 'LHR', 'DXB', '2020-01-01', '2099-12-31', 'Y', 'EK', 880.00, 660.00, 88.00 FROM Site;

-- a special one-way journey London - New York on Virgin Atlantic, priced from a round trip returning after 7 days
INSERT INTO OfflineFare (AccountNo, jType, Depart, Destination, DateFrom, DateTo, CabinClassCode, AirlineCode, BookingClass, AdtFare, ChdFare, InfFare)
  SELECT SaAccountNo, 'Z', 'LHR', 'JFK', '2020-01-01', '2099-12-31', 'Y', 'VS', 'Q', 260.00, 200.00, 26.00 FROM Site;
INSERT INTO SpecialJourney (AccountNo, Origin, Destination, OutboundCabinCode, InboundCabinCode, AirlineCode, SpecialReturnDays)
  SELECT SaAccountNo, 'LHR', 'JFK', 'Y', 'Y', 'VS', 7 FROM Site;

-- American Airlines flights operated by British Airways and United flights operated by Lufthansa are code shares that are not sold
INSERT INTO AirlineCodeShare (Sa_AccountNo, airlineCode, airlineCode_codeShare) SELECT SaAccountNo, 'AA', 'BA' FROM Site;
INSERT INTO AirlineCodeShare (Sa_AccountNo, airlineCode, airlineCode_codeShare) SELECT SaAccountNo, 'UA', 'LH' FROM Site;

-- an offline KLM fare Amsterdam - Madrid, cheaper than the online one
INSERT INTO OfflineFare (AccountNo, jType, Depart, Destination, DateFrom, DateTo, CabinClassCode, AirlineCode, AdtFare, ChdFare, InfFare)
  SELECT SaAccountNo, 'O', 'AMS', 'MAD', '2020-01-01', '2099-12-31', 'Y', 'KL', 150.00, 110.00, 15.00 FROM Site;
