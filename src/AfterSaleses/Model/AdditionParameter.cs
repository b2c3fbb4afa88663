namespace Alsaren.vCloud.Common.Terminal.AfterSaleses.Model
{
    /// <summary>
    /// 附加参数
    /// </summary>
    public class AdditionParameter
    {
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// 值类型
        /// </summary>
        public string TypeName { get; }

        /// <summary>
        /// 值
        /// </summary>
        public string Value { get; }

        /// <summary>
        /// All three values are kept as strings. The type name describes the value and nothing
        /// converts it.
        /// </summary>
        public AdditionParameter(string name, string typeName, string value)
        {
            Name = name;
            TypeName = typeName;
            Value = value;
        }
    }
}
