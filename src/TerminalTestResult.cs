namespace Alsaren.vCloud.Common.Terminal
{
    /// <summary>
    /// 终端工具测试结果
    /// </summary>
    public enum TerminalTestResult
    {
        /// <summary>
        /// 成功(与服务器连接成功和终端ID不存在)
        /// </summary>
        Success,
        /// <summary>
        /// 服务器连接失败
        /// </summary>
        CanNotConnect,
        /// <summary>
        /// 用户名和密码错误
        /// </summary>
        ErrorAccountOrPassword
    }
}
