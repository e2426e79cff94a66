/*
 * Two values, German first at 0 and English at 1.
 */
namespace EspressivoMaster.Model.Resources
{
    public enum ELANGUAGES
    {
        E_GERMAN,
        E_ENGLISH
    }
}
