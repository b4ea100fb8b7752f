/*
 * Builds synthetic pool session records for a run of past days. Each day's session count is the
 * base user count scaled by a multiplier for that date's ISO week plus a small random offset, and
 * weekend entries are thinned to about one in ten. User ids come from a list built up front, large
 * enough for the highest multiplier. Each session starts within two hours of the base time and
 * ends about eight hours later.
 */
using Models;

namespace WSM.Helpers
{
    public class PoolSessionGenerator
    {
        /// <summary>
        /// Static, so all instances and the static time helpers draw from one sequence.
        /// </summary>
        private static Random random = new Random();
        /// <summary>
        /// Keys 1 to 53 cover every ISO week number, so the lookup by week never misses a key.
        /// </summary>
        private Dictionary<int, double> weekMultiplier = new Dictionary<int, double>
        {
            // Weeks 1-10 decrease from 150% to 105%
            {1, 1.5},
            {2, 1.45},
            {3, 1.4},
            {4, 1.35},
            {5, 1.3},
            {6, 1.25},
            {7, 1.2},
            {8, 1.15},
            {9, 1.1},
            {10, 1.05},

            // Week 11-16 is 100%
            {11, 1},
            {12, 1},
            {13, 1},
            {14, 1},
            {15, 1},
            {16, 1},

            // Weeks 17-22 increase from 105% to 130%
            {17, 1.05},
            {18, 1.1},
            {19, 1.15},
            {20, 1.2},
            {21, 1.25 },
            {22, 1.3},

            // Weeks 23-34 decrease from 130% to 75%
            {23, 1.3},
            {24, 1.25},
            {25, 1.20},
            {26, 1.15},
            {27, 1.10},
            {28, 1.05},
            {29, 1.00},
            {30, 0.95},
            {31, 0.90},
            {32, 0.85},
            {33, 0.80},
            {34, 0.75},

            // Weeks 35-39 increase from 75% to 95%
            {35, 0.75},
            {36, 0.80 },
            {37, 0.85 },
            {38, 0.90 },
            {39, 0.95 },

            // Week 40-42 is 100% 
            {40, 1.00 },
            {41, 1.00 },
            {42, 1.00},

            // Week 43 and 44 has 105 %
            {43, 1.05 },
            {44, 1.05 },

            // Weeks 45-50 increase from 110% to 135%
            {45, 1.1 },
            {46, 1.15 },
            {47, 1.2},
            {48, 1.25 },
            {49, 1.3},
            {50, 1.35 },

            // Weeks 51-53 increase from 140% to 150%
            {51, 1.40},
            {52, 1.45},
            {53, 1.50}
        };


        public PoolSessionGenerator() { }

        private static DateTime GenerateRandomStartTime(DateTime baseDate)
        {
            // The upper bound of Next is exclusive.
            int minute = random.Next(0, 120); // 0 to 119 minutes (2 hours of variation)
            return baseDate.AddMinutes(minute);
        }

        private static DateTime GenerateRandomSessionEndTime(DateTime startTime)
        {
            // Gives an offset from -15 to 15 minutes inclusive, so sessions end between 7h45 and
            // 8h15 after their start.
            int expiraryOffset = random.Next(-15, 16); // -15 to 15 minutes
            return startTime.AddHours(8).AddMinutes(expiraryOffset);
        }

        public List<WorkspacePoolSessionInfo> GenerateData(int days, int userCount, TimeSpan baseTime, string prefix)






        {
            var sessions = new List<WorkspacePoolSessionInfo>();

            // Size is the larger of 1000 and ceil(userCount × 1.5) + 5, e.g. 1205 for 800 users;
            // since a day needs at most userCount × 1.5 + 4 entries, userIds[i] stays in range.
            var userIds = GenerateUniqueUserIds(Math.Max(1000, (int)Math.Ceiling(userCount * weekMultiplier.Values.Max()) + 5), prefix);

            // Generate data for past days


            for (int dayOffset = 0; dayOffset < days; dayOffset++)
            {
                // Offset 0 is today; each date is midnight plus baseTime, so with baseTime 07:00
                // every session starts between 07:00 and 08:59.
                DateTime currentDate = DateTime.Now.AddDays(-dayOffset).Date.Add(baseTime);

                var weekOfTheYear = System.Globalization.ISOWeek.GetWeekOfYear(currentDate);

                // Gives an offset from -5 to 4 inclusive.
                var weekBasedVariation = random.Next(-5, 5);

                // Example: 100 users in week 1 with offset -3 gives 147, so i runs 0 to 146; a
                // fractional count such as 102.5 yields 103 iterations.
                var userCountWeekBased = userCount * weekMultiplier[weekOfTheYear] + weekBasedVariation;

                for (int i = 0; i < userCountWeekBased; i++)
                {
                    // Skip some entries on weekends
                    if (currentDate.DayOfWeek == DayOfWeek.Saturday || currentDate.DayOfWeek == DayOfWeek.Sunday)
                    {
                        // A skipped weekend entry still advances i, so the ids used on weekends
                        // are scattered across the list.
                        if (random.Next(1, 11) != 1) continue; // Only include 10% of entries on weekends
                    }

                    // Generate random start time
                    var startTime = GenerateRandomStartTime(currentDate);

                    // Calculate expiration time (8 hours after start)
                    var expirationTime = startTime.AddHours(8);

                    // Calculate random session end time (around 8 hours)
                    var sessionEndTime = GenerateRandomSessionEndTime(startTime);

                    // Expiration is exactly eight hours after the start, while the end time varies
                    // around it; account, region, pool and connection state are the same for every
                    // record.
                    sessions.Add(new WorkspacePoolSessionInfo
                    {
                        Account = "1",
                        Region = "eu-central-1",
                        SessionId = Guid.NewGuid().ToString(),
                        AwsPoolId = "wspool-1q9bhn5au",
                        InstanceId = Guid.NewGuid().ToString(),
                        UserId = userIds[i] + "@dorlafen.example",
                        CreationDate = currentDate,
                        StartTime = startTime,
                        ExpirationTime = expirationTime,
                        SessionEndedTime = sessionEndTime,
                        ConnectionState = "DISCONNECTED"
                    });
                }
            }

            return sessions;
        }
        private List<string> GenerateUniqueUserIds(int count, string prefix)
        {
            List<string> userIds = new List<string>();

            for (int i = 0; i < count; i++)
            {
                // D4 zero-pads the number, e.g. prefix "A" and i = 0 give "userA-0001"; numbers
                // past 9999 simply get more digits.
                userIds.Add($"user{prefix}-{(i + 1).ToString("D4")}");
            }

            return userIds;
        }
    }

}
