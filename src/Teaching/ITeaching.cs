/*
 * Declares the terminal teaching feature: a student logs in with an account name and password and
 * gets back a StudentAccountState, which is also a settable property and is announced through
 * StudentAccountStateChanged. Screen captures are created from a file path and upload status, then
 * listed and uploaded, and CaptureDataChanged reports changes to them; GetUniqueCode supplies an
 * identifier for a teaching or capture object.
 */
using System;
using System.Collections.Generic;

namespace Alsaren.vCloud.Common.Terminal.Teaching
{
	/// <summary>
	///     一个终端教学模式功能
	/// </summary>
	public interface ITeaching : IFeature, IDisposable
    {
        /// <summary>
        ///     学生Id
        /// </summary>
        string StudentId { get; }

        /// <summary>
        ///     学生用户名
        /// </summary>
        string StudentName { get; }

		/// <summary>
		///     学生账号状态
		/// </summary>
		StudentAccountState StudentState { get; set; }

		event EventHandler<StudentAccountState> StudentAccountStateChanged;

		event EventHandler<CaptureDataChangedArgs> CaptureDataChanged;

		#region 学生登陆管理

		/// <summary>
		///     学生教学登陆
		/// </summary>
		StudentAccountState StudentLogin(string accountName, string password);

		/// <summary>
		///     学生教学注销
		/// </summary>
		bool StudentLogOff();

        /// <summary>
        ///     生成一个唯一标识，用来标识一个教学对象和截屏对象
        /// </summary>
        /// <returns></returns>
        string GetUniqueCode();
        #endregion

        #region 截屏管理

        IEnumerable<ITeachingCaptureData> GetCaptureDatas();

        ITeachingCaptureData CreateCaptureData(string filePath, Remedicals.UploadStatus status);

        void UploadCaptureData(ITeachingCaptureData data);
		#endregion
	}
}
