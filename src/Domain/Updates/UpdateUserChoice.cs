/*
 * Defines the two choices, Update or Later, a user makes about an update.
 */
namespace TalveVia.Domain.Updates
{
    public enum UpdateUserChoice
    {
        Update,
        Later
    }
}
