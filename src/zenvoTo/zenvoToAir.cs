/*
 * Declares WCF web contracts, each with one GET operation bound from a URL template to a
 * fare-search method. Two contracts take a search of up to four legs as query parameters and
 * return a bare XML element. Four contracts take a single path segment under air/ and return a
 * string inside a wrapper element. These interfaces only declare the contracts; a separate class
 * must implement them and be hosted at an endpoint.
 */
using Core.Common;
using zenvoTo.function.metaProvider;
using zenvoTo.BrasaBex;
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Web;
using System.Xml;

namespace zenvoTo
{
    [ServiceContract()]
    public interface IJetRadar
    {
        /// <summary>
        /// Query variables that are absent from a request are bound as null, so a caller can leave
        /// out the later legs. Bare style writes the returned XmlElement as the response root, with
        /// no wrapper element.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare, UriTemplate = "api/search?from={from}&to={to}&date1={date1}&from2={from2}&to2={to2}&date2={date2}&from3={from3}&to3={to3}&date3={date3}&from4={from4}&to4={to4}&date4={date4}&adults={adults}&children={children}&infants={infants}&cabin={cabin}&partner={partner}&password={password}&locale={locale}&currency={currency}")]
        XmlElement GetSearchAirFareResponse(string from, string to, string date1, string from2, string to2, string date2, string from3, string to3, string date3, string from4, string to4, string date4, string adults, string children, string infants, string cabin, string partner, string password, string locale, string currency);
    }
    
    [ServiceContract()]
    public interface IMultiCity
    {
        /// <summary>
        /// The template is identical to the one in IJetRadar, so both contracts accept the same
        /// URLs. Their endpoint addresses tell them apart.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Xml,
            BodyStyle = WebMessageBodyStyle.Bare, UriTemplate = "api/search?from={from}&to={to}&date1={date1}&from2={from2}&to2={to2}&date2={date2}&from3={from3}&to3={to3}&date3={date3}&from4={from4}&to4={to4}&date4={date4}&adults={adults}&children={children}&infants={infants}&cabin={cabin}&partner={partner}&password={password}&locale={locale}&currency={currency}")]
        XmlElement GetSearchAirFareResponse(string from, string to, string date1, string from2, string to2, string date2, string from3, string to3, string date3, string from4, string to4, string date4, string adults, string children, string infants, string cabin, string partner, string password, string locale, string currency);
    }

    [ServiceContract()]
    public interface IdCheck
    {

        /// <summary>
        /// searchStr binds to exactly one path segment after air/. Wrapped style puts the string
        /// result inside an element named from the operation.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Xml,
            BodyStyle = WebMessageBodyStyle.Wrapped, UriTemplate = "air/{searchStr}")]
        string GetSearchAirFareResponse(string searchStr);

    }

    [ServiceContract()]
    public interface Ifares
    {
        [OperationContract]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Xml,
            BodyStyle = WebMessageBodyStyle.Wrapped, UriTemplate = "air/{searchStr}")]
        string GetSearchAirFareResponse(string searchStr);
    }
    [ServiceContract()]
    public interface IjetCost
    {

        [OperationContract]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Xml,
            BodyStyle = WebMessageBodyStyle.Wrapped, UriTemplate = "air/{searchStr}")]
        string GetSearchAirFareResponse(string searchStr);

    }
    [ServiceContract()]
    public interface Imeta
    {
        /// <summary>
        /// ResponseFormat is not set here, so the response format falls back to the web behavior's
        /// default for this endpoint.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET",
            BodyStyle = WebMessageBodyStyle.Wrapped, UriTemplate = "air/{searchStr}")]
        string GetSearchAirFareResponse(string searchStr);
    }
}
