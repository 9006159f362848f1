/*
 * Holds term store data as plain mutable objects. TermStoreGenericObject carries thirty values,
 * each kept in a private backing field and exposed by a public property whose getter returns the
 * field and whose setter stores the value unchanged, with no validation, conversion or change
 * notification. GetChildTermsInTermWithPagingResponse wraps one
 * GetChildTermsInTermWithPagingReturnObject in its d property. Neither type declares constructors
 * or methods, so every value stays at its type default until a caller or serializer assigns it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.SharePoint.Taxonomy.WebServices;

namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    /// <summary>
    /// Carries twelve string, two long, two int and fourteen bool values. Each property reads and
    /// writes only its own field, so properties never affect one another and can be set in any
    /// order. A new instance has null strings, zero numbers and false flags, so a reader cannot
    /// tell an unset value from an explicit false or zero.
    /// </summary>
    public class TermStoreGenericObject
    {
        /// <summary>
        /// Each private field is touched only by the accessors of its matching property, so the
        /// field and the property always hold the same value.
        /// </summary>
        private string CbField;

        /// <summary>
        /// Cc and Lm are the only long fields; both start at 0.
        /// </summary>
        private long CcField;

        private string DiField;

        private string DlField;

        private string DsField;

        /// <summary>
        /// Dw and Tp are the only int fields and start at 0, which a caller can also assign, so 0
        /// does not mark them as unset.
        /// </summary>
        private int DwField;

        private string GmField;

        /// <summary>
        /// Ha is the first of fourteen bool fields; each starts false and changes only through its
        /// property setter.
        /// </summary>
        private bool HaField;

        private bool HbField;

        private bool IcField;

        private string IdField;

        private bool IgField;

        private bool IkField;

        private bool IoField;

        private bool IpField;

        private bool IrField;

        private bool IsField;

        private bool ItField;

        private string LaField;

        private long LmField;

        private string MtField;

        private string NmField;

        private string OwField;

        private bool RlField;

        private string ShField;

        private bool SoField;

        private string SpField;

        private bool SwField;

        private bool TbField;

        private int TpField;

        /// <summary>
        /// String setters store the reference as passed; a null assignment is kept and returned by
        /// the getter, so callers of the string properties must handle null.
        /// </summary>
        public string Cb
        {
            get
            {
                return this.CbField;
            }
            set
            {
                this.CbField = value;
            }
        }

        /// <summary>
        /// Cc returns the stored long with no range check, so negative values pass through as
        /// given.
        /// </summary>
        public long Cc
        {
            get
            {
                return this.CcField;
            }
            set
            {
                this.CcField = value;
            }
        }

        public string Di
        {
            get
            {
                return this.DiField;
            }
            set
            {
                this.DiField = value;
            }
        }

        public string Dl
        {
            get
            {
                return this.DlField;
            }
            set
            {
                this.DlField = value;
            }
        }

        public string Ds
        {
            get
            {
                return this.DsField;
            }
            set
            {
                this.DsField = value;
            }
        }

        public int Dw
        {
            get
            {
                return this.DwField;
            }
            set
            {
                this.DwField = value;
            }
        }

        public string Gm
        {
            get
            {
                return this.GmField;
            }
            set
            {
                this.GmField = value;
            }
        }

        public bool Ha
        {
            get
            {
                return this.HaField;
            }
            set
            {
                this.HaField = value;
            }
        }

        public bool Hb
        {
            get
            {
                return this.HbField;
            }
            set
            {
                this.HbField = value;
            }
        }

        public bool Ic
        {
            get
            {
                return this.IcField;
            }
            set
            {
                this.IcField = value;
            }
        }

        /// <summary>
        /// Id is a plain string with no format or uniqueness check: it is null on a new instance,
        /// and an empty or malformed value is stored and returned exactly as assigned.
        /// </summary>
        public string Id
        {
            get
            {
                return this.IdField;
            }
            set
            {
                this.IdField = value;
            }
        }

        public bool Ig
        {
            get
            {
                return this.IgField;
            }
            set
            {
                this.IgField = value;
            }
        }

        public bool Ik
        {
            get
            {
                return this.IkField;
            }
            set
            {
                this.IkField = value;
            }
        }

        public bool Io
        {
            get
            {
                return this.IoField;
            }
            set
            {
                this.IoField = value;
            }
        }

        public bool Ip
        {
            get
            {
                return this.IpField;
            }
            set
            {
                this.IpField = value;
            }
        }

        public bool Ir
        {
            get
            {
                return this.IrField;
            }
            set
            {
                this.IrField = value;
            }
        }

        public bool Is
        {
            get
            {
                return this.IsField;
            }
            set
            {
                this.IsField = value;
            }
        }

        public bool It
        {
            get
            {
                return this.ItField;
            }
            set
            {
                this.ItField = value;
            }
        }

        public string La
        {
            get
            {
                return this.LaField;
            }
            set
            {
                this.LaField = value;
            }
        }

        /// <summary>
        /// Lm, like Cc, accepts any long value, including negatives.
        /// </summary>
        public long Lm
        {
            get
            {
                return this.LmField;
            }
            set
            {
                this.LmField = value;
            }
        }

        public string Mt
        {
            get
            {
                return this.MtField;
            }
            set
            {
                this.MtField = value;
            }
        }

        public string Nm
        {
            get
            {
                return this.NmField;
            }
            set
            {
                this.NmField = value;
            }
        }

        public string Ow
        {
            get
            {
                return this.OwField;
            }
            set
            {
                this.OwField = value;
            }
        }

        public bool Rl
        {
            get
            {
                return this.RlField;
            }
            set
            {
                this.RlField = value;
            }
        }

        public string Sh
        {
            get
            {
                return this.ShField;
            }
            set
            {
                this.ShField = value;
            }
        }

        public bool So
        {
            get
            {
                return this.SoField;
            }
            set
            {
                this.SoField = value;
            }
        }

        public string Sp
        {
            get
            {
                return this.SpField;
            }
            set
            {
                this.SpField = value;
            }
        }

        public bool Sw
        {
            get
            {
                return this.SwField;
            }
            set
            {
                this.SwField = value;
            }
        }

        public bool Tb
        {
            get
            {
                return this.TbField;
            }
            set
            {
                this.TbField = value;
            }
        }

        /// <summary>
        /// Tp accepts any int; no mapping to named values is made here.
        /// </summary>
        public int Tp
        {
            get
            {
                return this.TpField;
            }
            set
            {
                this.TpField = value;
            }
        }
    }

    /// <summary>
    /// Lists GetChildTermsInTermWithPagingReturnObject as a known type so a data contract
    /// serializer can recognise it when handling this class.
    /// </summary>
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(global::Microsoft.SharePoint.Taxonomy.WebServices.GetChildTermsInTermWithPagingReturnObject))]
    public class GetChildTermsInTermWithPagingResponse
    {

        /// <summary>
        /// Holds the single payload; it is null until set, so readers of d must check for null
        /// before using it.
        /// </summary>
        private GetChildTermsInTermWithPagingReturnObject dField;

        /// <summary>
        /// The getter returns exactly the object last stored by the setter, with no copy or default
        /// substitution.
        /// </summary>
        public GetChildTermsInTermWithPagingReturnObject d
        {
            get
            {
                return this.dField;
            }
            set
            {
                this.dField = value;
            }
        }
    }
}
