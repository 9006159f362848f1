/*
 * Holds a user id and whether that user may edit properties. An unset id reads 0 and the flag
 * reads false.
 */
namespace Prirador.SharePoint.Calendar.Spfx
{
	public class UserInfo
	{ 
		int _userId;
		bool _allowEditProperties;

		public int userId
		{
			get
			{ 
				 return _userId; 
			}
			
			set
			{ 
				_userId = value ; 
			}
		}
		public bool allowEditProperties
		{
			get
			{ 
				 return _allowEditProperties; 
			}
			
			set
			{ 
				_allowEditProperties = value ; 
			}
		}

	}
}
