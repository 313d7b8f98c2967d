using System;
using System.Collections.Generic;
using TalveVia.Domain.AddIns;

namespace TalveVia.Application.AddIns
{
    /// <summary>
    /// 加载项清单 – 同时下发 COM 加载项与已保存的 Excel 文件加载项。
    /// </summary>
    public sealed class AddInCatalog
    {
        /// <summary>
        /// Both lists are required; passing null for either throws ArgumentNullException.
        /// </summary>
        public AddInCatalog(IReadOnlyList<ComAddInInfo> comAddIns, IReadOnlyList<ExcelFileAddInInfo> fileAddIns)
        {
            ComAddIns = comAddIns ?? throw new ArgumentNullException(nameof(comAddIns));
            FileAddIns = fileAddIns ?? throw new ArgumentNullException(nameof(fileAddIns));
        }

        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public IReadOnlyList<ComAddInInfo> ComAddIns { get; private set; }
        public IReadOnlyList<ExcelFileAddInInfo> FileAddIns { get; private set; }
    }
}
