/*
 * When the feature is installed, this loads Products\Products.xml from the feature's root folder
 * and passes its full XML text to a Registrar's SetNodes. When the feature is uninstalling, it
 * reads the same file again and hands it to RemoveNodes. Each event builds its own Registrar, so
 * nothing is kept between the two calls.
 */
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.IO;
using System.Xml;
using Prirador.Licensing;

namespace Prirador.EventHandlers.Features
{
    /// <summary>
    /// This class handles events raised during feature installation and uninstallation.
    /// </summary>
    public class PriradorFeatureRegReceiver : SPFeatureReceiver
    {

            public override void FeatureInstalled(SPFeatureReceiverProperties properties)
            {

                string modulePathFile = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
                XmlDocument doc = new XmlDocument();
                // Load throws if the file is missing or malformed, so the event fails before the
                // Registrar is ever called.
                doc.Load(modulePathFile);
                Registration.Registrar reg = new Registration.Registrar();
                reg.SetNodes(doc.OuterXml);
            }

            public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
            {
                string modulePathFile = Path.Combine(properties.Definition.RootDirectory, @"Products\Products.xml");
                XmlDocument doc = new XmlDocument();
                doc.Load(modulePathFile);
                Registration.Registrar reg = new Registration.Registrar();
                reg.RemoveNodes(doc.OuterXml);
            }
       }
    }
