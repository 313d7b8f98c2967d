/*
 * Keeps the COM identity values in one place as constants, so attributes and registration code
 * read the same strings. A separate development class id sits beside the production ProgId, class
 * id and ribbon interface id.
 */
namespace TalveVia.ComAddIn
{
    /// <summary>
    /// 集中维护准备发生 COM 二进制不兼容变更时所需的身份信息。
    /// </summary>
    public static class ComIdentity
    {
        public const string ProductionProgId = "TalveVia.ExcelAddIn";
        public const string ProductionClassId = "67035DCF-3A3C-486D-BE81-2EDA5A8FC7CB";
        public const string ProductionRibbonCallbacksInterfaceId = "244B0EC1-06F6-4641-9EC9-46106939B249";
        public const string DevelopmentRegistrationClassId = "8F92B269-3F89-4A84-A521-B55C5CE40D2F";

        // Compatibility aliases for existing callers.
        public const string ProgId = ProductionProgId;
        public const string ClassId = ProductionClassId;
        public const string RibbonCallbacksInterfaceId = ProductionRibbonCallbacksInterfaceId;
    }
}
