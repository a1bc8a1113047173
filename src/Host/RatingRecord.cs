/*
 * Plain data record of one rating: actor, nickname, score, and clip, pool and time strings.
 */
namespace PeakCoinMod.Host
{
    public class RatingRecord
    {
        public int actor;
        public string nickname = "";
        public int score;
        public string clipId = "";
        public string poolId = "";
        public string when = "";

        public RatingRecord()
        {
        }
    }
}
