using System;
using System.IO;

namespace Quaretix.InShop.Misc.FileLog
{
    /// <summary>
    /// Appends time-stamped lines to a log file.
    /// </summary>
    public class FileLog
    {
        private readonly string _FileName;

        public FileLog(string fileName)
        {
            _FileName = fileName;
        }

        public void Write(string message)
        {
            lock (this)
                File.AppendAllText(_FileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
    }
}

namespace Quaretix.InShop.Misc.Cache
{
    /// <summary>
    /// Cache of the business core, named by its cache and dependency names.
    /// </summary>
    public class CacheManager
    {
        public CacheManager(string cacheName, string dependencyName)
        {
            CacheName = cacheName;
            DependencyName = dependencyName;
        }

        public string CacheName { get; private set; }
        public string DependencyName { get; private set; }
        public bool Enabled { get; set; }
    }
}

namespace Quaretix.InShop.Misc.Logging
{
    public interface ILogger
    {
        void Write(string message);
        void Write(string message, Exception e);
    }
}

namespace Quaretix.InShop.Misc.Exceptions
{
    public class EISObjectTypeNotExists : Exception
    {
        public EISObjectTypeNotExists(string typeName) : base("IS object type does not exist: " + typeName) { }
    }

    public class ESQLQueryForCollectionNotFound : Exception
    {
        public ESQLQueryForCollectionNotFound(string collection) : base("SQL query for collection not found: " + collection) { }
    }

    public class EPreImportMethodFailed : Exception
    {
        public EPreImportMethodFailed(string message) : base(message) { }
        public EPreImportMethodFailed(string message, Exception inner) : base(message, inner) { }
    }
}

namespace Quaretix.InShop.Exceptions
{
    /// <summary>
    /// A database item that was looked for does not exist.
    /// </summary>
    public class EdbItmNotExists : Exception
    {
        public EdbItmNotExists(string message) : base(message) { }
    }
}

namespace Quaretix.Xml
{
    /// <summary>
    /// Error of an InShop document reader; breakOnError tells the import to stop.
    /// </summary>
    public class EXmlInshopDocumentReader : Exception
    {
        public bool breakOnError;

        public EXmlInshopDocumentReader(string message, bool breakOnError) : base(message)
        {
            this.breakOnError = breakOnError;
        }
    }
}
