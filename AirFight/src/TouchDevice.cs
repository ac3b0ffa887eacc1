namespace AirFight
{
    /// <summary>
    /// Is this a touch device?  Queried once and cached for the process.
    /// </summary>
    public static class TouchDevice
    {
        static bool _known;
        static bool _value;

        public static bool IsTouch
        {
            get
            {
                // Decided on the first call and cached for the process.
                if (_known) return _value;
                _known = true;
                _value = Query();
                return _value;
            }
        }

        static bool Query()
        {
            // Either check counts, so a desktop with a touch screen is treated as a touch device.
            return UnityEngine.Application.isMobilePlatform
                || UnityEngine.Input.touchSupported;
        }
    }
}
