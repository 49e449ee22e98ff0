namespace zenvoTo.BrasaBex {
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="BrasaBex.FlightBookingServiceSoap")]
    public interface FlightBookingServiceSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SearchFare", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string SearchFare(string InputSTR);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SearchFare", ReplyAction="*")]
        System.Threading.Tasks.Task<string> SearchFareAsync(string InputSTR);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Search_MSFare", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string Search_MSFare(string InputSTR);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Search_MSFare", ReplyAction="*")]
        System.Threading.Tasks.Task<string> Search_MSFareAsync(string InputSTR);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/FareBreakup", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string FareBreakup(string FareBreakupRq);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/FareBreakup", ReplyAction="*")]
        System.Threading.Tasks.Task<string> FareBreakupAsync(string FareBreakupRq);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AirFareMatch", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string AirFareMatch(string bookingXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AirFareMatch", ReplyAction="*")]
        System.Threading.Tasks.Task<string> AirFareMatchAsync(string bookingXML);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/BookFlight", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string BookFlight(string bookingXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/BookFlight", ReplyAction="*")]
        System.Threading.Tasks.Task<string> BookFlightAsync(string bookingXML);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RetrievePNR", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string RetrievePNR(string inputXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RetrievePNR", ReplyAction="*")]
        System.Threading.Tasks.Task<string> RetrievePNRAsync(string inputXML);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RetrieveETicket", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string RetrieveETicket(string inputXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/RetrieveETicket", ReplyAction="*")]
        System.Threading.Tasks.Task<string> RetrieveETicketAsync(string inputXML);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CancelPNR", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string CancelPNR(string inputXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CancelPNR", ReplyAction="*")]
        System.Threading.Tasks.Task<string> CancelPNRAsync(string inputXML);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/BrandFares", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string BrandFares(string bookingXML);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/BrandFares", ReplyAction="*")]
        System.Threading.Tasks.Task<string> BrandFaresAsync(string bookingXML);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class FlightBookingServiceSoapClient : System.ServiceModel.ClientBase<zenvoTo.BrasaBex.FlightBookingServiceSoap>, zenvoTo.BrasaBex.FlightBookingServiceSoap {
        
        public FlightBookingServiceSoapClient() {
        }
        
        public FlightBookingServiceSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public FlightBookingServiceSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public FlightBookingServiceSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public FlightBookingServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string SearchFare(string InputSTR) {
            return base.Channel.SearchFare(InputSTR);
        }
        
        public System.Threading.Tasks.Task<string> SearchFareAsync(string InputSTR) {
            return base.Channel.SearchFareAsync(InputSTR);
        }
        
        public string Search_MSFare(string InputSTR) {
            return base.Channel.Search_MSFare(InputSTR);
        }
        
        public System.Threading.Tasks.Task<string> Search_MSFareAsync(string InputSTR) {
            return base.Channel.Search_MSFareAsync(InputSTR);
        }
        
        public string FareBreakup(string FareBreakupRq) {
            return base.Channel.FareBreakup(FareBreakupRq);
        }
        
        public System.Threading.Tasks.Task<string> FareBreakupAsync(string FareBreakupRq) {
            return base.Channel.FareBreakupAsync(FareBreakupRq);
        }
        
        public string AirFareMatch(string bookingXML) {
            return base.Channel.AirFareMatch(bookingXML);
        }
        
        public System.Threading.Tasks.Task<string> AirFareMatchAsync(string bookingXML) {
            return base.Channel.AirFareMatchAsync(bookingXML);
        }
        
        public string BookFlight(string bookingXML) {
            return base.Channel.BookFlight(bookingXML);
        }
        
        public System.Threading.Tasks.Task<string> BookFlightAsync(string bookingXML) {
            return base.Channel.BookFlightAsync(bookingXML);
        }
        
        public string RetrievePNR(string inputXML) {
            return base.Channel.RetrievePNR(inputXML);
        }
        
        public System.Threading.Tasks.Task<string> RetrievePNRAsync(string inputXML) {
            return base.Channel.RetrievePNRAsync(inputXML);
        }
        
        public string RetrieveETicket(string inputXML) {
            return base.Channel.RetrieveETicket(inputXML);
        }
        
        public System.Threading.Tasks.Task<string> RetrieveETicketAsync(string inputXML) {
            return base.Channel.RetrieveETicketAsync(inputXML);
        }
        
        public string CancelPNR(string inputXML) {
            return base.Channel.CancelPNR(inputXML);
        }
        
        public System.Threading.Tasks.Task<string> CancelPNRAsync(string inputXML) {
            return base.Channel.CancelPNRAsync(inputXML);
        }
        
        public string BrandFares(string bookingXML) {
            return base.Channel.BrandFares(bookingXML);
        }
        
        public System.Threading.Tasks.Task<string> BrandFaresAsync(string bookingXML) {
            return base.Channel.BrandFaresAsync(bookingXML);
        }
    }
}
