namespace EspressivoMaster.Model.Resources
{
    /// <summary>
    /// The main window's panels. FunctionListSelected casts the list index straight to this
    /// type, so the order must match FunctionList.
    /// </summary>
    public enum EFUNCTION
    {
        E_UC_SETUP,
        E_UC_SETTINGS,
        E_UC_DYNKOP,
        E_UC_SYSTEM
    }
}
