/*
 * Declares a single Yield call that any implementing raven user must provide.
 */
namespace WeldaVex
{
    internal interface IRavenUser
    {
        void Yield();
    }
}
