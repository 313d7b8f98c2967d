/*
 * Reads all COM add-in registrations and edits the user-level entries: it sets or removes a load
 * behavior, or removes the registration.
 */
using System.Collections.Generic;
using TalveVia.Domain.AddIns;

namespace TalveVia.Application.AddIns;

public interface IComAddInRegistrationStore
{
    IReadOnlyList<ComAddInRegistration> ReadAll();
    void SetUserLoadBehavior(string progId, int loadBehavior);
    void RemoveUserLoadBehavior(string progId);
    void RemoveUserRegistration(string progId);
}
