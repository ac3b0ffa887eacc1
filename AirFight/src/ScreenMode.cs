/*
 * Lists three screen modes as a plain enum with no behaviour.
 */
namespace AirFight
{
    public enum ScreenMode { Windowed, Borderless, Exclusive }
}
