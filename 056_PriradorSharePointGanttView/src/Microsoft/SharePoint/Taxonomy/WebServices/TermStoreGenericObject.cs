/*
 * Declares plain data holders whose settable properties carry no behavior of their own.
 * TermStoreGenericParent groups a list of TermStoreGenericObject items under Ch, along with the
 * PId and PN strings. Of the object's properties, the loader reads only Id, Nm and Cc: it skips
 * items without an Id, uses Nm as the node label, and treats a Cc above zero as a reason to
 * request that term's children.
 */
namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    public class TermStoreGenericObject
    {
        public TermStoreGenericObject()
        {
        }

        public string Cb { get; set; }

        public long Cc { get; set; }

        public string Di { get; set; }

        public string Dl { get; set; }

        public string Ds { get; set; }

        public int Dw { get; set; }

        public string Gm { get; set; }

        public bool Ha { get; set; }

        public bool Hb { get; set; }

        public bool Ic { get; set; }

        public string Id { get; set; }

        public bool Ig { get; set; }

        public bool Ik { get; set; }

        public bool Io { get; set; }

        public bool Ip { get; set; }

        public bool Ir { get; set; }

        public bool Is { get; set; }

        public bool It { get; set; }

        public string La { get; set; }

        public long Lm { get; set; }

        public string Mt { get; set; }

        public string Nm { get; set; }

        public string Ow { get; set; }

        public bool Rl { get; set; }

        public string Sh { get; set; }

        public bool So { get; set; }

        public string Sp { get; set; }

        public bool Sw { get; set; }

        public bool Tb { get; set; }

        public int Tp { get; set; }
    }

    /// <summary>
    /// Nothing in this file fills Ch or ties its items to PId; callers must set the list
    /// themselves.
    /// </summary>
    public class TermStoreGenericParent
    {        
        public TermStoreGenericParent()
        {             
        }
        public System.Collections.Generic.List<TermStoreGenericObject> Ch { get; set; }

        public string PId { get; set; }

        public string PN { get; set; }

    }
}
