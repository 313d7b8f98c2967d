using System;
using System.Xml.Serialization;

namespace TalveVia.Domain.Configuration
{
    /// <summary>保存公开配置与用户运行设置，不包含发布源、口令、签名材料等发行信任输入。</summary>
    [XmlRoot(ElementName = "TalveViaConfig")]
    public class AppConfig
    {
        /// <summary>最近一次自动更新检查时间。只保存 UTC 时间，不保存用户电脑、文件或使用内容。</summary>
        [XmlElement(ElementName = "LastUpdateCheckUtc")]
        public DateTime? LastUpdateCheckUtc { get; set; }
    }
}
