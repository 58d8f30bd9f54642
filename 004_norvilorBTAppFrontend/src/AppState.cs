/*
 * Defines a three-value enum of app states: Start, Sleep and Resume.
 */
namespace norvilor.BTApp.Frontend
{
    public enum AppState { Start, Sleep, Resume }
}
