// Stand-in pieces for what IIS and .NET's WCF do and Mono's WCF hosting lacks: CarryHttpContext sets HttpContext.Current
// inside the service operation (ASP.NET compatibility mode) and releases the service instance after each call (per-call
// instances, as .NET gives a sessionless binding); SessionSvcHandlerFactory gives .svc requests session state;
// WebHttpFormatBehavior answers in JSON when the operation chose it (Mono has no OutgoingWebResponseContext.Format).
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Web;

namespace HostCompat
{
    public class CarryHttpContext : ICallContextInitializer
    {
        public object BeforeInvoke(InstanceContext instanceContext, IClientChannel channel, Message message)
        {
            RequestContext requestContext = OperationContext.Current.RequestContext;
            object info = requestContext.GetType().GetProperty("Context").GetValue(requestContext, null);
            object[] state = { HttpContext.Current, instanceContext };
            HttpContext.Current = (HttpContext)info.GetType().GetProperty("Source").GetValue(info, null);
            return state;
        }

        public void AfterInvoke(object correlationState)
        {
            object[] state = (object[])correlationState;
            HttpContext.Current = (HttpContext)state[0];
            ((InstanceContext)state[1]).ReleaseServiceInstance();
        }
    }

    public class CarryHttpContextBehavior : BehaviorExtensionElement, IEndpointBehavior
    {
        public override Type BehaviorType { get { return typeof(CarryHttpContextBehavior); } }

        protected override object CreateBehavior()
        {
            return new CarryHttpContextBehavior();
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection parameters) { }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime runtime) { }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher dispatcher)
        {
            foreach (DispatchOperation operation in dispatcher.DispatchRuntime.Operations)
            {
                operation.CallContextInitializers.Add(new CarryHttpContext());
            }
        }

        public void Validate(ServiceEndpoint endpoint) { }
    }

    public class WebHttpFormatElement : BehaviorExtensionElement
    {
        public override Type BehaviorType { get { return typeof(WebHttpFormatBehavior); } }

        protected override object CreateBehavior()
        {
            return new WebHttpFormatBehavior();
        }
    }

    public class WebHttpFormatBehavior : WebHttpBehavior
    {
        public override void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            base.ApplyDispatchBehavior(endpoint, endpointDispatcher);
            WebHttpFormatBehavior json = new WebHttpFormatBehavior { DefaultOutgoingResponseFormat = WebMessageFormat.Json };
            foreach (DispatchOperation operation in endpointDispatcher.DispatchRuntime.Operations)
            {
                operation.Formatter = new FormatSelectingFormatter(operation.Formatter, json.GetReplyDispatchFormatter(endpoint.Contract.Operations.Find(operation.Name), endpoint));
            }
        }
    }

    public class FormatSelectingFormatter : IDispatchMessageFormatter
    {
        readonly IDispatchMessageFormatter formatter, jsonReply;

        public FormatSelectingFormatter(IDispatchMessageFormatter formatter, IDispatchMessageFormatter jsonReply)
        {
            this.formatter = formatter;
            this.jsonReply = jsonReply;
        }

        public void DeserializeRequest(Message message, object[] parameters)
        {
            formatter.DeserializeRequest(message, parameters);
        }

        public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
        {
            object format;
            // The reply format is read from an outgoing message property named WebMessageFormat,
            // whereas in .NET an operation sets OutgoingWebResponseContext.Format. Without that
            // property, the endpoint's own formatter answers.
            bool json = OperationContext.Current.OutgoingMessageProperties.TryGetValue("WebMessageFormat", out format) && (WebMessageFormat)format == WebMessageFormat.Json;
            return (json ? jsonReply : formatter).SerializeReply(messageVersion, parameters, result);
        }
    }

    public class SessionSvcHandlerFactory : IHttpHandlerFactory
    {
        readonly IHttpHandlerFactory inner = (IHttpHandlerFactory)Activator.CreateInstance(typeof(ServiceHost).Assembly.GetType("System.ServiceModel.Channels.SvcHttpHandlerFactory"), true);

        public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
        {
            return new SessionSvcHandler(inner.GetHandler(context, requestType, url, pathTranslated));
        }

        public void ReleaseHandler(IHttpHandler handler)
        {
            inner.ReleaseHandler(((SessionSvcHandler)handler).Inner);
        }
    }

    public class SessionSvcHandler : IHttpHandler, System.Web.SessionState.IRequiresSessionState
    {
        public readonly IHttpHandler Inner;

        public SessionSvcHandler(IHttpHandler inner)
        {
            Inner = inner;
        }

        public bool IsReusable { get { return false; } }

        public void ProcessRequest(HttpContext context)
        {
            Inner.ProcessRequest(context);
        }
    }
}
