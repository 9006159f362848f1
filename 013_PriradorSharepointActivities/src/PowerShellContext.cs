/*
 * Holds the Result string that a script run by ExecutePowerShellScript hands back.
 */
namespace Prirador.Sharepoint.Activities
{
	public class PowerShellContext
	{
	    public string Result
	    {
	        get; set; 
	    }
	}
}
