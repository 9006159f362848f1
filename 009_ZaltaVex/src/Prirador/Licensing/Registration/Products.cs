using System.Collections.Generic;
using System.Xml.Serialization;

namespace Prirador.Licensing.Registration
{
/// <summary>
///Represents the collection of products
///</summary>
[XmlRoot(ElementName = "Products")]
public class PriradorProducts : List<Product> { }

/// <summary>
///Represents the product
///</summary>
public class Product
{
  public string Name { get; set; }
  public string SolutionName { get; set; }
  public string Description { get; set; }
  public string Type { get; set; }
  public string Version { get; set; }
  /// <summary>
  /// Serialized as a child element holding one LicenseFeature element per item.
  /// </summary>
  public LicenseFeatures LicenseFeatures { get; set; }
  /// <summary>
  /// Serialized as a child element holding one Component element per item.
  /// </summary>
  public Components Components { get; set; }
}

/// <summary>
///Represents the collection of the license features
///</summary>
public class LicenseFeatures : List<LicenseFeature> { }

/// <summary>
///Represents the LicenseFeature
///</summary>
public class LicenseFeature
{
  /// <summary>
  /// Left null when the element is absent from the XML.
  /// </summary>
  public string Assembly { get; set; }
}

/// <summary>
///Represents the collection of the components
///</summary>
public class Components : List<Component> { }

/// <summary>
///Represents the component
///</summary>
public class Component
{
  public string Name { get; set; }
}
}
