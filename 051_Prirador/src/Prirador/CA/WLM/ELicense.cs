/*
 * Empty class whose Type the license pages hand to licensing calls.
 */
namespace Prirador.CA.WLM
{
    public class ELicense
    {
    }
}
