/*
 * Keeps the registry of licensed products as XML in one farm property, read by LoadProducts and
 * rewritten whole by RegisterProductInformation. AddNewProducts merges in products whose
 * SolutionName is not yet registered, saves the list, then starts each new product's license check
 * through its activator type. RemoveProducts rebuilds the list without the given solutions and
 * saves it. A missing or empty property reads as an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;
using Prirador.Licensing.Registration;

/// <summary>
/// Class contains methods related with storing and registering information about licensing of our products
/// </summary>
internal class LicensedProductRegistry
{
    #region Registration of Trial licenses at site collection creation

    /// <summary>
    /// Method registers licensing information of products that are not registered yet
    /// and starts the license check of each of them.
    /// </summary>
    /// <param name="productsXml">contains Prirador.CommonAdmin.xml or Prirador.BuyItNow.xml files
    /// that are deployed to every solution package that contains products assigned to the master site of new site collection</param>
    internal void AddNewProducts(string productsXml)
    {
        if (string.IsNullOrEmpty(productsXml))
            throw new ArgumentNullException("productsXml");

        PriradorProducts licensedProducts = this.LoadProducts();
        // ToList is needed because the filter reads licensedProducts, which AddRange grows next;
        // deferred evaluation would then find every new product already registered and activate
        // none. Duplicates within the incoming XML are not compared with each other, so both are
        // added.
        IEnumerable<Product> productsToRegister = ReadProductsFromXml(productsXml)
            .Where(p => !licensedProducts.Any(proid => proid.SolutionName.Equals(p.SolutionName)))
            .ToList();

        if (!productsToRegister.Any())
            return;

        licensedProducts.AddRange(productsToRegister);
        // The registry is saved before activation, so a failing license check does not undo
        // registration.
        RegisterProductInformation(licensedProducts);
        
        ActivateProductsLicenses(productsToRegister);
    }

    #endregion

    #region Register Trial Versions for all registered products at Site Collection creation

    private void ActivateProductsLicenses(IEnumerable<Product> productsToRegister)
    {
        foreach (var prod in productsToRegister)
        {
            try
            {
				// Uses the first license feature's Assembly value as a type name, creates it with
				// its parameterless constructor and calls its public CheckLicense with no
				// arguments. Any failure, such as an unresolved type or an empty feature list, is
				// logged and the loop moves to the next product.
				Type activatorType = Type.GetType(prod.LicenseFeatures[0].Assembly);
				object activatorInstance = Activator.CreateInstance(activatorType);
				activatorType.InvokeMember("CheckLicense", BindingFlags.InvokeMethod, null, activatorInstance, new object[0]);
            }
            catch (Exception ex)
            {
				PriradorTraceProvider.LogMessage("VLM: RegisterTrialLicenses failed " + ex.Message);
            }
        }
    }

    private void RegisterProductInformation(PriradorProducts licensedProducts)
    {
        if (licensedProducts != null)
        {
            // Overwrites the whole stored list with its serialized form.
            SPFarmUtility.AddSPFarmProperty("VIRTOSOFTWARE_LICENSED_PRODUCTS", WriteProductsToXml(licensedProducts));
        }
    }
    #endregion

    #region Get licensing information
    public PriradorProducts LoadProducts()
    {
        string xmlProducts = SPFarmUtility.GetSPFarmProperty("VIRTOSOFTWARE_LICENSED_PRODUCTS");
        if (!String.IsNullOrEmpty(xmlProducts))
        {
            return ReadProductsFromXml(xmlProducts);
        }
        else
        {
            return new PriradorProducts();
        }
    }

    #endregion

    #region Serializing/Deserialize Products objects

    private PriradorProducts ReadProductsFromXml(string xml)
    {
        XmlSerializer deserializer = new XmlSerializer(typeof(PriradorProducts));
        StringReader reader = new StringReader(xml);
        
        return (PriradorProducts)deserializer.Deserialize(reader);
    }

    private string WriteProductsToXml(PriradorProducts products)
    {
        XmlSerializer serializer = new XmlSerializer(typeof(PriradorProducts));
        StringWriter writer = new StringWriter();

        serializer.Serialize(writer, products);

        return writer.ToString();
    }
    #endregion

    #region Deletion from registry
    #region Solution retraction methods
    internal void RemoveProducts(string productsXml)
    {
        if (string.IsNullOrEmpty(productsXml))
            throw new ArgumentNullException("productsXml");

        PriradorProducts licensedProducts = this.LoadProducts();

        //clean registration information for products
        PriradorProducts productsToRemove = ReadProductsFromXml(productsXml);

        // The query's source is the loaded list taken here, so reassigning licensedProducts below
        // does not change what is enumerated by AddRange. Solutions not registered are ignored.
        IEnumerable<Product> remainingProducts = from p in licensedProducts
                                                 where !productsToRemove.Any(proid => proid.SolutionName.Equals(p.SolutionName))
                                                 select p;
        licensedProducts = new PriradorProducts();
        licensedProducts.AddRange(remainingProducts);

        RegisterProductInformation(licensedProducts);
    }
    #endregion
    #endregion

    #region Helper methods
    /// <summary>
    /// Matches SolutionName with case-sensitive string equality and returns null when nothing
    /// matches.
    /// </summary>
    internal Product FindProduct(string solutionName)
    {
        return LoadProducts().FirstOrDefault(p => p.SolutionName.Equals(solutionName));
    }
    
    #endregion 
}
