// Stand-in for the game's timed afflictions (Assembly-CSharp, namespace Peak.Afflictions):
// Affliction and Affliction_InfiniteStamina (keeps stamina full while it lasts).
namespace Peak.Afflictions
{
    public abstract class Affliction
    {
        public float totalTime;
        public float timeElapsed;
        public Character character;

        protected Affliction(float totalTime) { this.totalTime = totalTime; }

        public virtual void UpdateEffect() { }
    }

    public class Affliction_InfiniteStamina : Affliction
    {
        public Affliction_InfiniteStamina(float totalTime) : base(totalTime) { }

        public override void UpdateEffect()
        {
            if (character != null && character.data != null)
                character.data.currentStamina = character.GetMaxStamina();
        }
    }
}
