/*
 * Keeps one process-wide SQLite connection to a cache database file, and every use of it goes
 * through a single lock. Initialize must run first, since it opens the connection and creates the
 * exam record table. CreateOrUpdateExamRecordCache writes rows keyed by exam id, GetAll reads a
 * whole table, and Reset deletes the file and reconnects to a fresh one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite.Net;
using SQLite.Net.Interop;

namespace Alsaren.vCloud.Common.Terminal.Remedicals
{
    /// <summary>
    /// 终端单机缓存数据库
    /// </summary>
    class SqliteDbAccessor
    {
        private static SqliteDbAccessor _instance;
        private SQLiteConnection _connection;
        private string _dbPath;
        private readonly object _dbLock = new object();
        private ISQLitePlatform _platform;
        public static SqliteDbAccessor Instance => _instance ?? (_instance = new SqliteDbAccessor());

        public void Initialize(ISQLitePlatform platform)
        {
            _platform = platform;
            ConnectDatabase();
        }

        private void ConnectDatabase()
        {
            // The folder is the terminal's working folder plus vCloudCache, or vCloudCache under
            // the application base directory when the working folder is blank.
            var filesFolderPath = vCloudTerminal.WorkingFolder+ "/vCloudCache";
            if (string.IsNullOrWhiteSpace(vCloudTerminal.WorkingFolder))
            {
                filesFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vCloudCache");
            }
            if (!Directory.Exists(filesFolderPath))
            {
                Directory.CreateDirectory(filesFolderPath);
            }
            _dbPath = Path.Combine(filesFolderPath, "Alsaren.vCloud.Terminal.v1.db");
            _connection = new SQLiteConnection(_platform, _dbPath);
            // SQLite.Net creates the table only when it does not exist yet, so reconnecting after
            // Reset leaves an empty table ready for use.
            CreateTable<ExamRecordCache>(); 
        }

        private void CreateTable<T>()
        {
            lock (_dbLock)
            {
                _connection.CreateTable<T>();
            }
        }

        public IList<T> GetAll<T>() where T:class
        {
            lock (_dbLock)
            {
                return _connection.Table<T>().ToList();
            }
        }

        public void Close()
        {
            lock (_dbLock)
            {
                if (_connection != null)
                {
                    _connection.Close();
                    _connection.Dispose();
                }
            }
        }

        public void CreateOrUpdateExamRecordCache(ExamRecordCache model)
        {
            lock (_dbLock)
            {
                var query = _connection.Table<ExamRecordCache>();
                // Update matches rows by primary key, which is ExamId, so the existence check uses
                // the same key to choose between insert and update.
                var item = query.FirstOrDefault(m => m.ExamId == model.ExamId);                
                if (item == null)
                {
                    _connection.Insert(model, typeof(ExamRecordCache));
                    return;
                }
                _connection.Update(model, typeof(ExamRecordCache));
            }
        }

        public void Reset()
        {
            lock (_dbLock)
            {
                if (_connection != null)
                {
                    _connection.Close();
                    _connection.Dispose();
                }
                 if (File.Exists(_dbPath))
                {
                    // Clearing the attributes first lets File.Delete succeed on a file marked
                    // read-only.
                    File.SetAttributes(_dbPath, FileAttributes.Normal);
                    File.Delete(_dbPath);
                }
                 ConnectDatabase();
            }
        }
    }
}
