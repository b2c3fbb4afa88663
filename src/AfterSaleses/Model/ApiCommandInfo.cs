namespace Alsaren.vCloud.Common.Terminal.AfterSaleses.Model
{
    /// <summary>
    /// API命令信息
    /// </summary>
    public class ApiCommandInfo
    {
        /// <summary>
        /// API路径
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// 参数对象
        /// </summary>
        public object Args { get;}
        /// <summary>
        ///轮询次数。大于0有效
        /// </summary>
        public int Loops { get; }

        /// <summary>
        /// Loops is only meaningful above 0, as its own comment says. Nothing here checks it.
        /// </summary>
        public ApiCommandInfo(string path,object args,int loops)
        {
            Path = path;
            Args = args;
            Loops = loops;
        }
    }
}
