/*
 * Results of a student login and the later states of the connection.
 */
namespace Alsaren.vCloud.Common.Terminal.Teaching
{
	public enum StudentAccountState
	{
		Connected,
		WrongAccount,
        WrongPassword,
        WrongRoleType,
		Replaced,
        DisConnected,
		Unknown
	}
}
