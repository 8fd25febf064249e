/*
 * Reads and writes the hours of the week during which a local Windows user may log on, finding the
 * user by SID string in the machine's account store. SetPermittedLogonTimes converts time slots
 * into the bitmap through the interface's static BuildPermittedLogonTimes and saves it on the
 * user. GetPermittedLogonTimes decodes the stored bitmap back into per-day hour ranges. Both go
 * through FindUserById, which throws InvalidOperationException when no user has that SID.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;

namespace DraneNix.NodeEngine.Implementations
{
    [SupportedOSPlatform("windows")]
    public class UserLogonPermittedTimeService
        : IUserLogonPermittedTimeService
    {
        private readonly ILogger<UserLogonPermittedTimeService> _logger;

        public UserLogonPermittedTimeService(
            ILogger<UserLogonPermittedTimeService> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
        
        public void SetPermittedLogonTimes(
            string id,
            IEnumerable<IUserLogonPermittedTimeService.LogonTimeSlot> slots)
        {
            using var scope = _logger.BeginScope(
                "SetPermittedLogonTimes {Id}", id);
 
            _logger.LogInformation("Setting permitted logon times...");
 
            try
            {
                var user = FindUserById(id);

                // The property is replaced as a whole with the built bitmap and is written to the
                // account store only by the Save that follows.
                user.PermittedLogonTimes = IUserLogonPermittedTimeService.BuildPermittedLogonTimes(slots);

                user.Save();
 
                _logger.LogInformation("Permitted logon times set successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to set permitted logon times");
                throw;
            }
        }
        /// <summary>
        /// Turns the 21-byte bitmap into time ranges, one for each run of allowed one-hour slots
        /// per day.
        /// </summary>
        public IEnumerable<IUserLogonPermittedTimeService.LogonTimeSlot> GetPermittedLogonTimes(string id)
        {
            // Unlike the setter, this method opens no log scope and does not catch, so a missing
            // user reaches the caller as the InvalidOperationException from FindUserById, with
            // only its warning logged.
            var user = FindUserById(id);
            
            var bits = user.PermittedLogonTimes;
            // 7 days x 24 one-hour slots = 168 bits = 21 bytes; any other length, or no
            // restriction (null), returns an empty list.
            if (bits == null || bits.Length != 21)
                return Array.Empty<IUserLogonPermittedTimeService.LogonTimeSlot>();
 
            var result = new List<IUserLogonPermittedTimeService.LogonTimeSlot>();

            for (int day = 0; day < 7; day++)
            {
                // Start hour of the run being scanned, or null between runs.
                int? slotStart = null;
 
                for (int slot = 0; slot < 24; slot++)
                {
                    // Bits are numbered least-significant first in each byte, as Windows stores
                    // them. Example: day 1, slot 3 gives bit 27, byte 3, bit 3.
                    int bitIndex = day * 24 + slot;
                    int byteIndex = bitIndex / 8;
                    int bitInByte = bitIndex % 8;
 
                    bool allowed = (bits[byteIndex] & (1 << bitInByte)) != 0;
 
                    if (allowed && slotStart == null)
                    {
                        slotStart = slot;
                    }
                    else if (!allowed && slotStart != null)
                    {
                        // A run closes at the first denied slot, which becomes its exclusive end.
                        // Example: slots 9 to 16 allowed on a day give Start 9:00 and End 17:00.
                        // Day is the loop index 0 to 6 cast to LogonDay, so the enum's values must
                        // follow that order.
                        result.Add(new IUserLogonPermittedTimeService.LogonTimeSlot
                        {
                            Day = (IUserLogonPermittedTimeService.LogonDay)day,
                            Start = TimeSpan.FromHours(slotStart.Value),
                            End   = TimeSpan.FromHours(slot)
                        });
                        slotStart = null;
                    }
                }
 
                // A run still open after slot 23 ends at 24 hours. Runs never cross into the next
                // day, so slots 22 to 23 on one day and 0 to 1 on the next come out as two ranges.
                if (slotStart != null)
                {
                    result.Add(new IUserLogonPermittedTimeService.LogonTimeSlot
                    {
                        Day = (IUserLogonPermittedTimeService.LogonDay)day,
                        Start = TimeSpan.FromHours(slotStart.Value),
                        End   = TimeSpan.FromHours(24)
                    });
                }
            }
 
            return result;
        }
        
        private UserPrincipal FindUserById(string id)
        {
            // Searches only the local machine's accounts, matching id as a SID.
            var ctx = new PrincipalContext(ContextType.Machine);
 
            var user = UserPrincipal.FindByIdentity(
                ctx,
                IdentityType.Sid,
                id);
 
            if (user == null)
            {
                _logger.LogWarning(
                    "User not found for id {Id}", id);
                throw new InvalidOperationException(
                    $"User with id {id} not found");
            }
 
            return user;
        }
    }
}
