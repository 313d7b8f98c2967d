/*
 * Checks for, and removes, the user references to a file add-in by its full name.
 */
namespace TalveVia.Application.AddIns;

public interface IExcelFileAddInRegistrationStore
{
    bool HasUserReference(string fullName);
    void RemoveUserReferences(string fullName);
}
