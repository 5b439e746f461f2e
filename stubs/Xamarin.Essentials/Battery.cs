// Stands in for Xamarin.Essentials.Battery: the charge level and state the phone reports.
// The device stand-in may change them; the defaults are a full battery on the charger.
namespace Xamarin.Essentials
{
    public enum BatteryState
    {
        Unknown,
        Charging,
        Discharging,
        Full,
        NotCharging,
        NotPresent
    }

    public static class Battery
    {
        /// <summary>0 to 1.</summary>
        public static double ChargeLevel { get; set; } = 1.0;

        public static BatteryState State { get; set; } = BatteryState.Full;
    }
}
