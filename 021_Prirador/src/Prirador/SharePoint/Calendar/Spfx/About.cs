namespace Prirador.SharePoint.Calendar.Spfx
{

    public class About
    {
        string _license;
        string _copyright;
        string _assembly;

        /// <summary>
        /// Stores whatever value is assigned, including null or an empty string, without trimming
        /// it.
        /// </summary>
        public string License
        {
            get
            {
                return _license;
            }

            set
            {
                _license = value;
            }
        }

        /// <summary>
        /// Copyright info
        /// </summary>
        public string Copyright
        {
            get
            {
                return _copyright;
            }

            set
            {
                _copyright = value;
            }
        }

        /// <summary>
        /// Assembly info
        /// </summary>
		public string Assembly
		{
			get
			{ 
				 return _assembly;
			}
			
			set
			{ 
				_assembly = value ; 
			}
		}
    }
}
