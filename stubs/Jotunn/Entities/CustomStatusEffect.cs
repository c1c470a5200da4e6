// Stand-in for Jotunn.Entities.CustomStatusEffect: a status effect a mod registers for ObjectDB.
namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }

        /// <summary>
        /// fixReference asks Jotunn to swap placeholder references in the effect for the game's
        /// objects; the stand-in makes no placeholders, so there is nothing to swap.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }
    }
}
