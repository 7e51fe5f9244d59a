/*
 * Club kinds with fixed numeric codes: UNKNOWN is 0, CLUB_1W to CLUB_5W are 1 to 5, CLUB_1I to
 * CLUB_9I are 6 to 14, and CLUB_PI to CLUB_PUTTER are 15 to 18.
 */
namespace TortaNex.Tracking
{
    public enum GolfClubType
    {
        UNKNOWN   = 0,
        CLUB_1W     = 1,
        CLUB_2W     = 2,
        CLUB_3W     = 3,
        CLUB_4W     = 4,
        CLUB_5W     = 5,
        CLUB_1I     = 6,
        CLUB_2I     = 7,
        CLUB_3I     = 8,
        CLUB_4I     = 9,
        CLUB_5I     = 10,
        CLUB_6I     = 11,
        CLUB_7I     = 12,
        CLUB_8I     = 13,
        CLUB_9I     = 14,
        CLUB_PI     = 15,
        CLUB_SW     = 16,   /* sand wedge */
        CLUB_LW     = 17,   /* lob wedge */
        CLUB_PUTTER = 18,
    }
}
