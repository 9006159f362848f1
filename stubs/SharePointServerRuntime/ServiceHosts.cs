// Stand-in for SharePoint's service host classes in Microsoft.SharePoint.Client.ServerRuntime: a web service host over
// the base addresses it is given, and the factory a .svc file names. Not SharePoint.
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Microsoft.SharePoint.Client.Services
{
    public class MultipleBaseAddressWebServiceHost : WebServiceHost
    {
        public MultipleBaseAddressWebServiceHost(Type serviceType, params Uri[] baseAddresses) : base(serviceType, baseAddresses) { }
    }

    public class MultipleBaseAddressBasicHttpBindingServiceHostFactory : System.ServiceModel.Activation.ServiceHostFactory
    {
        /// <summary>The .svc file's Service attribute names the type (.NET's base does this; Mono's does not).</summary>
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            var type = Type.GetType(constructorString) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(constructorString)).First(t => t != null);
            return CreateServiceHost(type, baseAddresses);
        }

        protected override ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses)
        {
            return new MultipleBaseAddressWebServiceHost(serviceType, baseAddresses);
        }
    }
}
