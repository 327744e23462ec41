/*
 * Holds six procedural gesture values for a character, fixed at construction.
 */
namespace TorbeDor.Workshop
{
    // Karakterin prosedürel jest değerleri.
    internal readonly struct WorkshopCharacterGesture
    {
        internal readonly float Mouth;
        internal readonly float Laugh;
        internal readonly float Nod;
        internal readonly float Turn;
        internal readonly float Tilt;
        internal readonly float BlinkPeriod;

        /// <summary>
        /// Each argument is stored unchanged in its field, with no range checks or clamping.
        /// </summary>
        internal WorkshopCharacterGesture(float mouth, float laugh, float nod,
            float turn, float tilt, float blinkPeriod)
        {
            Mouth = mouth; Laugh = laugh; Nod = nod; Turn = turn; Tilt = tilt;
            BlinkPeriod = blinkPeriod;
        }
    }
}
