namespace EspressivoMaster.Model.Resources
{
    /// <summary>
    /// The pages of the calibration wizard and of the new-manual and delete-manual wizards.
    /// </summary>
    public enum EWIZARD
    {
        E_CALIB_STARTPAGE,
        E_CALIB_STARTED,
        E_CALIB_TRIPPAGE,
        E_NEW_MAN_SELECTPAGE,
        E_NEW_MAN_SELECTED,
        E_NEW_MAN_CHECK,
        E_DELETE_MAN_SELECTPAGE,
        E_DELETE_MAN_SELECTED_DELETE_SINGLE,
        E_DELETE_MAN_DELETE_ALL
    }
}
