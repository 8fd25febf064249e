namespace DraneNix.NodeEngine;

/// <summary>
/// Sets and reads the weekly times a local user may log on.
/// </summary>
public interface IUserLogonPermittedTimeService
{
    void SetPermittedLogonTimes(string id, IEnumerable<LogonTimeSlot> slots);

    IEnumerable<LogonTimeSlot> GetPermittedLogonTimes(string id);

    /// <summary>
    /// Days in the order the Windows logon-hours bitmap holds them, Sunday first.
    /// </summary>
    public enum LogonDay
    {
        Sunday,
        Monday,
        Tuesday,
        Wednesday,
        Thursday,
        Friday,
        Saturday
    }

    public sealed class LogonTimeSlot
    {
        public LogonDay Day { get; init; }
        public TimeSpan Start { get; init; }
        public TimeSpan End { get; init; }
    }

    /// <summary>
    /// Writes the 21-byte bitmap, 24 one-hour bits a day, least-significant bit first in each byte
    /// as Windows reads it (bit 0 of byte 0 is Sunday 0:00); every hour a slot touches is allowed.
    /// </summary>
    public static byte[] BuildPermittedLogonTimes(IEnumerable<LogonTimeSlot> slots)
    {
        var bits = new byte[21];

        foreach (var slot in slots)
        {
            for (int hour = (int)slot.Start.TotalHours; hour < slot.End.TotalHours; hour++)
            {
                int bitIndex = (int)slot.Day * 24 + hour;
                bits[bitIndex / 8] |= (byte)(1 << (bitIndex % 8));
            }
        }

        return bits;
    }
}
