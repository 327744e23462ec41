/*
 * Lists the facial expressions available in the workshop as a plain enum.
 */
using UnityEngine;

namespace TorbeDor.Workshop
{
    internal enum WorkshopExpression { Happy, Smile, Laugh, Sly, Angry, Surprised, TongueOut, Wink, Thoughtful, Worried, Relaxed, Victory }
}
