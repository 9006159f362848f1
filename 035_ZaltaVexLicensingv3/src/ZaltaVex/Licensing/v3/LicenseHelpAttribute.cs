using System;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Names the product's support (product, company, e-mail, phone, web site) on its assembly.
    /// No copy holds it; written from SecureLicenseContext, which reads the support info from it
    /// when the request gives none.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class LicenseHelpAttribute : Attribute
    {
        public string Product;
        public string Company;
        public string Email;
        public string Phone;
        public string Website;

        /// <summary>The support info of the type's assembly: from this attribute, else from the assembly's product and company.</summary>
        public static SupportInfo GetSupportInfo(Type type)
        {
            SupportInfo info = new SupportInfo();
            LicenseHelpAttribute help = GetCustomAttribute(type.Assembly, typeof(LicenseHelpAttribute)) as LicenseHelpAttribute;
            if (help != null)
            {
                info.Product = help.Product;
                info.Company = help.Company;
                info.Email = help.Email;
                info.Phone = help.Phone;
                info.Website = help.Website;
            }
            if (info.Product == null)
            {
                System.Reflection.AssemblyProductAttribute product = GetCustomAttribute(type.Assembly, typeof(System.Reflection.AssemblyProductAttribute)) as System.Reflection.AssemblyProductAttribute;
                info.Product = product != null ? product.Product : type.Assembly.GetName().Name;
            }
            if (info.Company == null)
            {
                System.Reflection.AssemblyCompanyAttribute company = GetCustomAttribute(type.Assembly, typeof(System.Reflection.AssemblyCompanyAttribute)) as System.Reflection.AssemblyCompanyAttribute;
                info.Company = company != null ? company.Company : null;
            }
            return info;
        }
    }
}
