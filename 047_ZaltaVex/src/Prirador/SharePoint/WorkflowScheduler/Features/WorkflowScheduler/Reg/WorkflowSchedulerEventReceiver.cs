/*
 * Registers and unregisters product entries when the feature is switched on or off. Both handlers
 * load the same XML file shipped with the feature definition and pass its full markup to a
 * registration object, which adds the entries on activation and removes them on deactivation.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WorkflowServices;

namespace Prirador.SharePoint.WorkflowScheduler.Features.WorkflowScheduler.Reg
{ 
    [Guid("28050738-2a0e-414e-acb9-6d5f7ea34855")]
    public class WorkflowSchedulerEventReceiver : SPFeatureReceiver
    {
       public override void FeatureActivated(SPFeatureReceiverProperties properties)
       {
           // The path is resolved under the feature definition's root folder, so the file must
           // ship inside the feature. XmlDocument.Load throws if the file is missing or malformed,
           // and that failure stops activation before anything is registered.
           var srhInfo = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");

           var document  = new XmlDocument();
           document.Load(srhInfo);

           var logic = new Prirador.Licensing.Registration.ProductRegistration();
           logic.AddProducts(document.OuterXml);
       }

       public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
       {
           var srhInfo = Path.Combine(properties.Definition.RootDirectory, "Products\\Products.xml");

           var document = new XmlDocument();
           document.Load(srhInfo);

           var logic = new Prirador.Licensing.Registration.ProductRegistration();
           logic.RemoveProducts(document.OuterXml);
       }
    }
}
