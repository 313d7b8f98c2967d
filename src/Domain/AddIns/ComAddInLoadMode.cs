/*
 * Load behavior codes. These integers are the values that the management service accepts and
 * writes.
 */
namespace TalveVia.Domain.AddIns;

public enum ComAddInLoadMode
{
    Disabled = 0,
    LoadAtStartup = 3,
    LoadOnDemand = 8
}
