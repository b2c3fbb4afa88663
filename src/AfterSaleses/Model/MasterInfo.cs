/*
 * Payload of the after-sales MasterChanged event, holding a user id and name; unlike the other
 * after-sales model classes, both properties keep public setters after construction.
 */
namespace Alsaren.vCloud.Common.Terminal.AfterSaleses.Model
{
    /// <summary>
    /// 管理员信息
    /// </summary>
    public class MasterInfo
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName { get; set; }

        public MasterInfo(string userId, string userName)
        {
            UserId = userId;
            UserName = userName;
        }
    }
}
