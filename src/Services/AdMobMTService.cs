/*
 * Declares an empty public class in the services namespace, with no members.
 */
namespace TixView.Services;

public class AdMobMTService
{
}
