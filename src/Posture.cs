/*
 * Names three body postures: standing, crouching and crawling.
 */
namespace TorbeDor.Workshop
{
    internal enum Posture { Standing, Crouching, Crawling }
}
