/*
 * Immutable description of a remote script command, the payload of RunScriptEvent: the script file
 * token, name and version plus extra typed parameters. The list is stored by reference, so later
 * changes the caller makes to it show through Parameters, and a null list stays null.
 */
using System.Collections.Generic;

namespace Alsaren.vCloud.Common.Terminal.AfterSaleses.Model
{
    /// <summary>
    /// 远控Script命令信息
    /// </summary>
    public class RunScriptInfo
    {
        /// <summary>
        /// 脚本文件ID
        /// </summary>
        public string FileToken { get; }

        /// <summary>
        /// 脚本文件名称
        /// </summary>
        public string ScriptName { get; }

        /// <summary>
        /// 脚本文件版本
        /// </summary>
        public string ScriptVersion { get; }

        /// <summary>
        /// 附加参数
        /// </summary>
        public List<AdditionParameter> Parameters { get; }

        public RunScriptInfo(string fileToken, string scriptName, string scriptVersion, List<AdditionParameter> parameters)
        {
            FileToken = fileToken;
            ScriptName = scriptName;
            ScriptVersion = scriptVersion;
            Parameters = parameters;
        }
    }
}
