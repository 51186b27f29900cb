using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Text;
using System.Timers;
using System.Web.Configuration;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Xsl;
using System.Threading.Tasks;

using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.BusinessLayer.DataExchangeConfig;
using Quaretix.InShop.DataConnectors;
using Quaretix.InShop.DataTransfer;
using Quaretix.InShop.Exceptions;
using Quaretix.InShop.Misc;
using Quaretix.InShop.Utils;
using Quaretix.Xml;
using Quaretix.InShop.Misc.General;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.Misc.Exceptions;

namespace Quaretix.InShop.DataExchange
{
  public class Importer
  {
    /// <summary>
    /// Import modes. The order matters because ForcedImportType is cast straight to this enum, so 0
    /// is ALL, 1 is CHANGES, 2 is BIND and 3 is BIND_CHANGES. Only ALL lets ImportData actually
    /// delete stored objects that are missing from the document.
    /// </summary>
    public enum EnumImportMode
    {
      ALL, CHANGES, BIND, BIND_CHANGES
    }
    /// <summary>
    /// Raised while the reader reads identities from the document. Import attaches
    /// CatchReadIdentities to the reader's own event only for the duration of ReadObjectInfo and
    /// relays each position here.
    /// </summary>
    public delegate void ReadIdentities(int position);
    public event ReadIdentities OnReadIdentities;

    /// <summary>
    /// Raised once at the very end of ImportData with the EnumFinishState cast to int. The early
    /// CANCELLED returns leave before this point, so a cancelled run does not raise it.
    /// </summary>
    public delegate void FinishAction(int FinishState);
    public event FinishAction OnFinishAction;

    /// <summary>
    /// Awaited variant of the finish notification. Only ImportDataAsync awaits it, right after the
    /// synchronous OnFinishAction.
    /// </summary>
    public delegate System.Threading.Tasks.Task AsyncFinishAction(int FinishState);
    public event AsyncFinishAction OnFinishActionAsync;

    /// <summary>
    /// Import raises this with -1 before the document is loaded, because the record count is not
    /// known yet.
    /// </summary>
    public delegate void InitAction(int maxprogress);
    public event InitAction OnInitAction;

    /// <summary>
    /// Raised with the reader's object count before the first pass. A handler that sets Cancel
    /// makes ImportData return CANCELLED before any object is read.
    /// </summary>
    public delegate void InitCompare(int count, out bool Cancel);
    public event InitCompare OnInitCompare;

    /// <summary>
    /// Receives the reader count plus the document identity count, which is the largest value the
    /// position argument of the progress events is expected to reach.
    /// </summary>
    public event InitAction OnInitActionCount;

    /// <summary>
    /// Progress for the first pass and for the deferred deletes: running position, items processed,
    /// current external ID, and the per-run RecordCounts. Calls are throttled, and a handler that
    /// sets Cancel stops the run at the next check.
    /// </summary>
    public delegate void Comparing(int position, int compared, string identity, object counters, out bool Cancel);
    public event Comparing OnComparing;

    /// <summary>
    /// Awaited progress handler whose returned bool replaces the Cancel flag. Only ImportDataAsync
    /// calls it, so a false result can also clear a cancel request made by the synchronous handler.
    /// </summary>
    public delegate System.Threading.Tasks.Task<bool> AsyncComparing(int position, int compared, string identity, object counters);
    public event AsyncComparing OnComparingAsync;

    /// <summary>
    /// Raised after the first pass with the number of successful updates. It is raised a second
    /// time with a larger total when the retry phase updates or deletes problematic objects.
    /// </summary>
    public delegate void FinishCompare(int count);
    public event FinishCompare OnFinishCompare;

    public delegate System.Threading.Tasks.Task AsyncFinishCompare(int count);
    public event AsyncFinishCompare OnFinishCompareAsync;

    /// <summary>
    /// Raised before the second pass with the number of document identities that were not matched
    /// to an existing object during the first pass. Setting Cancel aborts the run there.
    /// </summary>
    public delegate void InitAdd(int count, out bool Cancel);
    public event InitAdd OnInitAdd;

    /// <summary>
    /// Progress for the second pass, which creates objects from unmatched records. It is throttled
    /// like OnComparing and also honours Cancel.
    /// </summary>
    public delegate void Adding(int position, int inserted, string identity, object counters, out bool Cancel);
    public event Adding OnAdding;

    /// <summary>
    /// Awaited second-pass progress whose result overwrites Cancel. Only ImportDataAsync uses it.
    /// </summary>
    public delegate System.Threading.Tasks.Task<bool> AsyncAdding(int position, int inserted, string identity, object counters);
    public event AsyncAdding OnAddingAsync;

    /// <summary>
    /// Forwarded from the document holder's OnProgress while a connector-backed reader preloads
    /// data. The out Cancel writes straight into the progress event args.
    /// </summary>
    public delegate void Preloading(int position, int maxCount, string status, out bool Cancel);
    public event Preloading OnPreloading;

    /// <summary>
    /// Raised with the number of added records at the end of a completed run. This count also
    /// includes records that were skipped as unchanged or ignored in the second pass.
    /// </summary>
    public delegate void FinishAdd(int count);
    public event FinishAdd OnFinishAdd;

    public delegate System.Threading.Tasks.Task AsyncFinishAdd(int count);
    public event AsyncFinishAdd OnFinishAddAsync;

    /// <summary>
    /// Links an incoming product's UniqueID to the existing product that absorbed it because of a
    /// duplicate catalogue number, together with the storeroom that the incoming record belonged
    /// to.
    /// </summary>
    private class DuplicateCatalogueNumberItem
    {
      public int IDTargetProduct;
      public int IDStoreroom;
    }
    /// <summary>
    /// Keyed by the incoming product's UniqueID. Dictionary.Add throws ArgumentException for a key
    /// that is already present, so recording the same incoming UniqueID twice fails.
    /// </summary>
    private class DuplicateCatalogueNumberTable : Dictionary<string, DuplicateCatalogueNumberItem>
    {
      public void Add(string uniqueID, int idTargetProduct, int idStoreroom)
      {
        DuplicateCatalogueNumberItem item = new DuplicateCatalogueNumberItem();
        item.IDTargetProduct = idTargetProduct;
        item.IDStoreroom = idStoreroom;
        base.Add(uniqueID, item);
      }
      /// <summary>
      /// Lookup that returns null for an unknown UniqueID instead of throwing, so callers can treat
      /// "never merged" as a plain null check.
      /// </summary>
      public DuplicateCatalogueNumberItem getItem(string uniqueID)
      {
        DuplicateCatalogueNumberItem result;
        if (this.TryGetValue(uniqueID, out result))
          return result;
        return null;
      }
    }

    private BusinessCore _BusinessCore;
    private UserData _UserData;
    private RecordCounts _RecordCounts;
    private string _LastError;
    /// <summary>
    /// Starts as CHANGES, is overwritten by SetDocumentMode on every run, and may be rewritten by
    /// Import from BIND_CHANGES to CHANGES when the document is small.
    /// </summary>
    private EnumImportMode _Mode = EnumImportMode.CHANGES;
    /// <summary>
    /// Sticky flag. Once any run returns CANCELLED, Import and ImportAsync return SKIPPED without
    /// loading anything.
    /// </summary>
    private bool _cancelled = false;
    private string _ExportConfig;
    private XmlDocument _Data;
    private string _DataFile;
    private bool _PagingEnabled = false;
    /// <summary>
    /// Set by Import from the configuration name. ImportData, ImportDataAsync and WriteImportError
    /// all read it, so they depend on Import having run first.
    /// </summary>
    private ISObjectType isobjecttype;
    private string _ConfigName;
    private bool _Bind;
    private bool _OnlyInsert = false;
    private bool _ImportDisabled = false;
    private bool _DeleteDisabled = false;
    private string _ActionName;
    /// <summary>
    /// -1 means the mode and import type come from the document root. Any other value is cast to
    /// EnumImportMode and disables reading the ImportType attribute.
    /// </summary>
    private int _ForcedImportType = -1;
    private string _XslTransformFile = string.Empty;
    private ExchConfig _config;
    /// <summary>
    /// Collects order UIDs taken from ORDERMISSINGEXCEPTION errors. It is public and is not cleared
    /// by this class, so UIDs accumulate across runs on the same instance.
    /// </summary>
    public UniqueList MissingOrderUIDs = new UniqueList();
    private EnumLocalImportVersionRule _LocalRule;
    private EnumServerImportVersionRule _ServerRule;
    private List<PictureInfo> _PicturesInfos = new List<PictureInfo>();
    private bool _CreatePictureList;
    private bool _AddToPictureListEnabled;
    private string _FileDirectory = null;
    /// <summary>
    /// Created lazily by the DuplicateCatalogueNumbers property. DoBeforeImportProduct and
    /// OnAddingNewProduct test the field for null, so no redirect happens until the first duplicate
    /// has been recorded.
    /// </summary>
    private DuplicateCatalogueNumberTable _DuplicateCatalogueNumbers;
    /// <summary>
    /// True until the first product import on this instance finishes normally. While it is true,
    /// DoBeforeImportProduct does not redirect new products to previously merged ones.
    /// </summary>
    private bool IsFirstProductImport = true;

    public Importer(BusinessCore inBusinessCore)
    {
      _BusinessCore = inBusinessCore;
    }
    /// <summary>
    /// When the user data asks for exchange encryption, the flag and key are written onto the
    /// passed BusinessCore itself, and ImportFromES is also set when a data connector is present.
    /// These are core settings, not importer settings.
    /// </summary>
    public Importer(BusinessCore inBusinessCore, UserData userData)
    {
      _BusinessCore = inBusinessCore;
      _UserData = userData;
      if ((_UserData != null) && (_UserData.IsExchangeEncryption))
      {
      	_BusinessCore.IsExchangeEncryption = true;
      	_BusinessCore.ExchangeEncryptionKey = _UserData.ExchangeEncryptionKey;
      	if (_UserData.DataConnector != null) _BusinessCore.ImportFromES = true;
      }
    }

    /// <summary>
    /// Only consulted for product imports in CHANGES mode, where it selects BatchChangeItemReader
    /// regardless of the record count.
    /// </summary>
    public bool BatchChangeReaderEnabled { get; set; }

    /// <summary>
    /// True only when the user data carries a data connector that is an
    /// IContinuousDataAccessProvider reporting ImplementXmlReaderElementOperations; false when
    /// there is no user data or no connector.
    /// </summary>
    public bool IsXMLReaderInDataConnectorEmulated()
    {
      if (_UserData != null && _UserData.DataConnector != null)
        if (_UserData.DataConnector is Quaretix.InShop.DataConnectors.IContinuousDataAccessProvider)
          if ((_UserData.DataConnector as Quaretix.InShop.DataConnectors.IContinuousDataAccessProvider).ImplementXmlReaderElementOperations) return true;
      return false;
    }
    public string ExportConfig
    {
      get
      {
        return _ExportConfig;
      }
      set
      {
        _ExportConfig = value;
      }
    }
    /// <summary>
    /// The loaded document, which stays null until the first load. TransformXml replaces it with
    /// the transformed result.
    /// </summary>
    public XmlDocument Data
    {
      get
      {
        return _Data;
      }
    }
    /// <summary>
    /// Counters of the last run. When the user data has RecordCounts, this is the shared entry for
    /// the object type, so runs of the same type accumulate into it.
    /// </summary>
    public RecordCounts RecordCounts
    {
      get
      {
        return _RecordCounts;
      }
    }
    /// <summary>
    /// Path handed to the document holder and passed to Load on whichever document ends up in
    /// _Data, including the connector-backed holder.
    /// </summary>
    public string DataFile
    {
      get
      {
        return _DataFile;
      }
      set
      {
        _DataFile = value;
      }
    }
    /// <summary>
    /// Turns on paging for AllItemsReaderForImport in addition to the ImportPagingEnabled action
    /// parameter. Neither source can turn paging off once the other enables it.
    /// </summary>
    public bool PagingEnabled
    {
      get
      {
        return _PagingEnabled;
      }
      set
      {
        _PagingEnabled = value;
      }
    }
    /// <summary>
    /// Reflects the mode after SetDocumentMode and after Import's downgrade of a small BIND_CHANGES
    /// document to CHANGES.
    /// </summary>
    public EnumImportMode Mode
    {
      get
      {
        return _Mode;
      }
    }
    /// <summary>
    /// When set, matched stored objects are not updated (only inserted ones still load) and
    /// unmatched objects are neither deleted nor cleared.
    /// </summary>
    public bool OnlyInsert
    {
      get
      {
        return _OnlyInsert;
      }
      set
      {
        _OnlyInsert = value;
      }
    }
    /// <summary>
    /// Only the import type onlyupdateandclear sets this, and SetDocumentMode never resets it.
    /// Combined with DeleteDisabled, it makes unmatched objects have their collections cleared
    /// instead of being deleted.
    /// </summary>
    public bool ClearCollections { get; set; }
    /// <summary>
    /// Backed by _ImportDisabled. New objects from the reader are skipped and counted as ignored
    /// new, and in the second pass records that would create an object are skipped as well.
    /// </summary>
    public bool InsertDisabled
    {
      get
      {
        return _ImportDisabled;
      }
      set
      {
        _ImportDisabled = value;
      }
    }
    /// <summary>
    /// SetDocumentMode resets this to false at the start of every run, before any import type is
    /// applied.
    /// </summary>
    public bool DeleteDisabled
    {
      get
      {
        return _DeleteDisabled;
      }
      set
      {
        _DeleteDisabled = value;
      }
    }
    /// <summary>
    /// Write-only. A value of 0 or more is cast to EnumImportMode, and Bind then maps ALL to BIND
    /// and CHANGES to BIND_CHANGES.
    /// </summary>
    public int ForcedImportType
    {
      set
      {
        _ForcedImportType = value;
      }
    }
    /// <summary>
    /// Composed by WriteImportError from the external ID, protocol identity, action and error text.
    /// Each error overwrites it, so only the last one survives.
    /// </summary>
    public string LastError
    {
      get
      {
        return _LastError;
      }
    }
    /// <summary>
    /// Runs an optional hook before the import: loads the assembly by name, finds the class
    /// ignoring case, creates an instance and invokes the named method with no arguments. Every
    /// failure, including the EPreImportMethodFailed thrown inside the try, ends up wrapped in a
    /// new EPreImportMethodFailed.
    /// </summary>
    private void LoadPreImportMethod(ExchConfig cfg)
    {
      try
      {
        if (cfg.PreImport)
        {
          Assembly preImportAssembly = Assembly.Load(cfg.PreImportAssembly);
          if (preImportAssembly != null)
          {
            // The false and true arguments mean a missing type returns null instead of throwing,
            // and the name is matched without regard to case.
            Type preImportType = preImportAssembly.GetType(cfg.PreImportClass, false, true);
            if (preImportType != null)
            {
              // CreateInstance with ignoreCase true needs a public parameterless constructor.
              // GetMethod by name alone throws AmbiguousMatchException for overloaded names, which
              // the catch below wraps.
              object preImportInstance = preImportAssembly.CreateInstance(cfg.PreImportClass, true);
              MethodInfo preImportMethod = preImportType.GetMethod(cfg.PreImportMethod);
              if (preImportMethod != null)
                preImportMethod.Invoke(preImportInstance, null);
              else
                throw new EPreImportMethodFailed(string.Format("Method {0} not found!", cfg.PreImportMethod));
            }
            else
              throw new EPreImportMethodFailed(string.Format("Class {0} not found!", cfg.PreImportClass));
          }
          else
            throw new EPreImportMethodFailed(string.Format("Assemblz {0} not found!", cfg.PreImportAssembly));
        }
      }
      catch (Exception Ex)
      {
        // The original exception is kept as the inner exception, and its message becomes the
        // wrapper's message.
        throw new EPreImportMethodFailed(Ex.Message, Ex);
      }
    }

    /// <summary>
    /// A document holder supplies its own root element, so it is asked directly instead of going
    /// through the base XmlDocument member.
    /// </summary>
    private XmlNode getDataDocumentElement()
    {
      if (Data is XmlDocumentHolder)
        return (Data as XmlDocumentHolder).DocumentElement;
      return Data.DocumentElement;
    }

    /// <summary>
    /// Decides _Mode and the insert, update and delete flags for this run. With a forced type only
    /// the mode changes (after the Bind mapping) and DeleteDisabled is reset. Otherwise the root's
    /// Mode and ImportType attributes are read, with the configuration's ImportType as the
    /// fallback.
    /// </summary>
    private void SetDocumentMode(ExchConfig exchConfig)
    {
      DeleteDisabled = false;
      // Forced path, for example ForcedImportType 1 with Bind set gives BIND_CHANGES. OnlyInsert,
      // InsertDisabled and ClearCollections keep whatever values they had before.
      if (_ForcedImportType > -1)
      {
        _Mode = (EnumImportMode)_ForcedImportType;
        if (Bind && _Mode == EnumImportMode.ALL)
        {
          _Mode = EnumImportMode.BIND;
        }
        else if (Bind && _Mode == EnumImportMode.CHANGES)
        {
          _Mode = EnumImportMode.BIND_CHANGES;
        }
      }
      else
      {
        // Mode is matched case-insensitively. A missing or unknown value falls back to CHANGES,
        // and Bind is not applied on this path.
        string StrMode = StaticFunctions.GetAttributeValue(getDataDocumentElement(), "Mode", string.Empty);
        switch (StrMode.ToLower())
        {
          case "all":
            _Mode = EnumImportMode.ALL;
            break;
          case "changes":
            _Mode = EnumImportMode.CHANGES;
            break;
          case "bind":
            _Mode = EnumImportMode.BIND;
            break;
          case "bind_changes":
            _Mode = EnumImportMode.BIND_CHANGES;
            break;
          default:
            _Mode = EnumImportMode.CHANGES;
            break;
        }
        StrMode = StaticFunctions.GetAttributeValue(getDataDocumentElement(), "ImportType", string.Empty);
        // The document's ImportType wins. The configuration value is used only when the attribute
        // is absent or empty.
        if (string.IsNullOrEmpty(StrMode) && exchConfig != null)
        {
        	StrMode = exchConfig.ImportType;
        }
        // An unrecognised import type leaves every flag as it was, apart from DeleteDisabled,
        // which was already reset above.
        switch (StrMode.ToLower())
        {
          // Sets only OnlyInsert. InsertDisabled keeps its previous value, so an earlier update
          // run on the same instance still blocks inserts.
          case "onlyinsert":
            {
              OnlyInsert = true;
              break;
            }
          // Both names block inserts while allowing updates and deletes. OnlyInsert is left
          // untouched.
          case "importdisabled":
          case "update":
            {
              InsertDisabled = true;
              DeleteDisabled = false;
              break;
            }
          // Restores the default behaviour for the three flags. ClearCollections is not reset
          // here.
          case "normal":
            {
              InsertDisabled = false;
              OnlyInsert = false;
              DeleteDisabled = false;
              break;
            }
          // Updates only: stored objects are updated, new records are not created and unmatched
          // objects are kept.
          case "onlyupdate":
            {
              DeleteDisabled = true;
              InsertDisabled = true;
              OnlyInsert = false;
              break;
            }
          // Same as onlyupdate, but with ClearCollections set, so ImportData calls
          // ClearCollections on each unmatched object instead of leaving it alone.
          case "onlyupdateandclear":
            {
              DeleteDisabled = true;
              InsertDisabled = true;
              OnlyInsert = false;
              ClearCollections = true;
              break;
            }
          // Allows inserts and updates and forbids deletes. OnlyInsert keeps its previous value.
          case "insertandupdate":
            {
              DeleteDisabled = true;
              InsertDisabled = false;
              break;
            }
        }
      }
    }
    /// <summary>
    /// Only consulted when ForcedImportType is set. A mode read from the document ignores it.
    /// </summary>
    public bool Bind
    {
      get
      {
        return _Bind;
      }
      set
      {
        _Bind = value;
      }
    }
    /// <summary>
    /// Counts the records used to choose between readers. A holder reports its record nodes, while
    /// a plain document reports every child node of the root, which includes comments and other
    /// non-element nodes.
    /// </summary>
    private int getChildNodesCount()
    {
      if (Data is XmlDocumentHolder)
        return (Data as XmlDocumentHolder).RecordNodes.Count;
      return Data.DocumentElement.ChildNodes.Count;
    }
    /// <summary>
    /// Async counterpart used by ImportAsync, which awaits the holder's record nodes before
    /// counting them.
    /// </summary>
    public async System.Threading.Tasks.Task<Int32> getChildNodesCountAsync()
    {
      if (Data is XmlDocumentHolder)
      {
        var recordNodes = await (Data as XmlDocumentHolder).getRecordNodesAsync();
        return recordNodes.Count;
      }
      return Data.DocumentElement.ChildNodes.Count;
    }

    /// <summary>
    /// Forwards holder progress to OnPreloading. UserState becomes the status text only when it is
    /// a string, and the handler's Cancel is written back into the event args.
    /// </summary>
    private void XmlReader_OnProgress(object sender, ProgressEventArgs e)
    {
      if (OnPreloading != null)
      {
        string status = null;
        if (e.UserState is string) status = e.UserState as string;
        this.OnPreloading(e.ProgressPercentage, e.MaxCount, status, out e.Cancel);
      }
    }

    /// <summary>
    /// Chooses and loads the document. A reader from an IContinuousDataAccessProvider connector
    /// comes first. Otherwise a document holder for DataFile is used, unless an XSL transform is
    /// set, in which case a plain XmlDataDocument is loaded so TransformXml can rewrite it.
    /// </summary>
    private void loadDataDocument()
    {
      this._Data = null;
      if (_UserData != null && _UserData.DataConnector != null)
        if (_UserData.DataConnector is IContinuousDataAccessProvider)
        {
          IXmlInshopDocumentReader xmlReader = (_UserData.DataConnector as IContinuousDataAccessProvider).GetXmlReader();
          if (xmlReader != null)
          {
            // The second holder argument is true in server mode unless the user nest's TextID is
            // INSTALL. The progress handler is attached so OnPreloading receives preload progress.
            this._Data = new XmlDocumentHolder(xmlReader, _BusinessCore.ServerMode && _BusinessCore.UserSession.UserNest.TextID != "INSTALL");
            (this._Data as XmlDocumentHolder).OnProgress += new ProgressEventHandler(XmlReader_OnProgress);
          }
        }

      bool canUseInshopDocument = true;
      // Any XSL path other than string.Empty forces the plain-document route, because TransformXml
      // rebuilds _Data as an XmlDataDocument.
      if (_XslTransformFile != string.Empty)
        canUseInshopDocument = false;

      bool useInshopDocument = true;
      // In server mode under the INSTALL nest the holder is created with its document flag off,
      // and the server flag passed as the last argument is false as well.
      if (_BusinessCore.ServerMode && _BusinessCore.UserSession.UserNest.TextID == "INSTALL")
        useInshopDocument = false;
      if (this._Data == null && canUseInshopDocument)
      {
        XmlDocumentHolder tempDoc = new XmlDocumentHolder(this.DataFile, useInshopDocument, _BusinessCore.ServerMode && _BusinessCore.UserSession.UserNest.TextID != "INSTALL");
        XmlNode rootNode = tempDoc.RootNode;
      }

      // Reached when nothing has been assigned yet and no transform is pending. If a connector
      // holder already exists, or a transform is set, the existing document is kept or a plain one
      // is created.
      if (this._Data == null && canUseInshopDocument)
        this._Data = new XmlDocumentHolder(this.DataFile, useInshopDocument, _BusinessCore.ServerMode && _BusinessCore.UserSession.UserNest.TextID != "INSTALL");
      else
      {
        if (_Data == null)
        {
		      _Data = new XmlDataDocument();
        }
      }
      // Load(DataFile) runs on whatever object ended up in _Data, so DataFile has to name
      // something loadable on every route.
      _Data.Load(DataFile);
    }

    /// <summary>
    /// Same route selection as loadDataDocument. The difference is that a file-based holder is
    /// filled with an awaited LoadAsync, while the connector holder and the XSL route still use the
    /// synchronous Load.
    /// </summary>
    private async System.Threading.Tasks.Task loadDataDocumentAsync()
    {
      this._Data = null;
      if (_UserData != null && _UserData.DataConnector != null)
        if (_UserData.DataConnector is IContinuousDataAccessProvider)
        {
          IXmlInshopDocumentReader xmlReader = (_UserData.DataConnector as IContinuousDataAccessProvider).GetXmlReader();
          if (xmlReader != null)
          {
            this._Data = new XmlDocumentHolder(xmlReader, _BusinessCore.ServerMode && _BusinessCore.UserSession.UserNest.TextID != "INSTALL");
            (this._Data as XmlDocumentHolder).OnProgress += new ProgressEventHandler(XmlReader_OnProgress);
          }
        }

      bool canUseInshopDocument = true;
      if (_XslTransformFile != string.Empty)
        canUseInshopDocument = false;

      if (this._Data == null && canUseInshopDocument)
      {
        var tempDoc = new XmlDocumentHolder(this.DataFile, true, _BusinessCore.ServerMode && _BusinessCore.UserSession.UserNest.TextID != "INSTALL");
        XmlNode rootNode = tempDoc.RootNode;
      }

      if (this._Data == null && canUseInshopDocument)
      {
        // Same INSTALL-nest rule as the synchronous loader: under server mode with that nest the
        // holder's document flag is turned off.
        bool useInshopDocument = true;
        if (_BusinessCore.ServerMode && _BusinessCore.UserSession.UserNest.TextID == "INSTALL")
          useInshopDocument = false;

        this._Data = new XmlDocumentHolder(this.DataFile, useInshopDocument, _BusinessCore.ServerMode && _BusinessCore.UserSession.UserNest.TextID != "INSTALL");
        await ((XmlDocumentHolder)this._Data).LoadAsync(DataFile);
      }
      else
      {
        if (_Data == null)
        {
          _Data = new XmlDataDocument();
        }
        _Data.Load(DataFile);
      }
    }

    /// <summary>
    /// Only document holders have anything to release. A plain XmlDocument is left as it is. Import
    /// calls this after ImportData returns.
    /// </summary>
    public void releaseDataDocument()
    {
      if (_Data != null && _Data is XmlDocumentHolder)
      {
        (_Data as XmlDocumentHolder).Release();
      }
    }

    private const int DEFAULT_CHANGE_READER_LIMIT_COUNT = 1000;
    /// <summary>
    /// Threshold below which a changes import uses the per-item ChangeItemReader. It starts at
    /// 1000, is replaced by an int ImportChangeLimitCount action parameter, and is replaced again
    /// by a parsable Importer.ImportChangeLimitCount app setting. For example, a parameter of 500
    /// plus a setting of "2000" yields 2000.
    /// </summary>
    private int GetChangeReaderLimitCount(UserData userData)
    {
      int result = DEFAULT_CHANGE_READER_LIMIT_COUNT;
      // Only a boxed int counts. A string or long stored under the same key is ignored and the
      // default stays.
      if (userData != null && userData.ActionParams != null && userData.ActionParams.ContainsKey("ImportChangeLimitCount"))
        if (userData.ActionParams["ImportChangeLimitCount"] is int) result = (int)userData.ActionParams["ImportChangeLimitCount"];
      // Errors reading the web configuration are swallowed, so an unreadable setting quietly
      // leaves the earlier value in place.
      if (WebConfigurationManager.AppSettings != null)
      {
        try
        {
          string strLimitCount = WebConfigurationManager.AppSettings["Importer.ImportChangeLimitCount"];
          if (!string.IsNullOrEmpty(strLimitCount))
          {
            int limitCount;
            if (int.TryParse(strLimitCount, out limitCount))
              result = limitCount;
          }
        }
        catch (Exception)
        { }
      }
      return result;
    }

    /// <summary>
    /// Synchronous entry point for one configuration name. The order is fixed: flags on the core,
    /// type lookup, counters, document load, optional XSL transform, mode detection, pre-import
    /// hook, reader choice, identity reading, cache setup, ImportData, and cleanup.
    /// </summary>
    public EnumFinishState Import(string ConfigName)
    {
      // The sync path keeps the manufacturer cache off for the whole run, whereas ImportAsync
      // enables it for the PRODUCT configuration.
      _BusinessCore.CanUseManufacturerCache = false;
      this._ConfigName = ConfigName;
      _BusinessCore.IsImport = true;
      // Checked after IsImport is set, so a skipped call still leaves the core flagged as
      // importing.
      if (this._cancelled)
        return EnumFinishState.SKIPPED;
      if (OnInitAction != null)
        OnInitAction(-1);
      List<DefaultProps> props = null;
      // Returns the object type together with its default property values, which are later handed
      // to the reader. An unknown name throws EISObjectTypeNotExists.
      this.isobjecttype = StaticFuncs.GetIsObjectType(_BusinessCore, ConfigName, out props);
      if (isobjecttype == null)
        throw new EISObjectTypeNotExists(ConfigName);
      RecordCounts recordCounts;
      // EnsureObjectType creates the per-type entry if needed, so repeated imports of one type
      // through the same user data share a counter. ImportData uses that sharing to tell the first
      // run from later ones.
      if (this._UserData != null && this._UserData.RecordCounts != null)
      {
        this._UserData.RecordCounts.EnsureObjectType(isobjecttype.IDISObjectType);
        recordCounts = this._UserData.RecordCounts[isobjecttype.IDISObjectType];
      }
      else
        recordCounts = new RecordCounts();
      this._RecordCounts = recordCounts;
      this.loadDataDocument();
      // The transform must run before SetDocumentMode, because the mode and import type are read
      // from the root of the transformed document.
      if (this._XslTransformFile != string.Empty) this.TransformXml();
      SetDocumentMode(ExchConfig);
      // Computed before the BIND_CHANGES downgrade, so a small bind-changes document does not
      // switch the core into all-import mode.
      this._BusinessCore.IsAllImportMode = this._Mode == EnumImportMode.ALL;

      if ((ExchConfig != null) && ExchConfig.PreImport)
        LoadPreImportMethod(ExchConfig);

      IObjectReader dataReader = null;
      // Taken once and compared with the change-reader limit. For example, with a limit of 1000, a
      // CHANGES document of 250 records gets ChangeItemReader, while 5000 records gets a
      // paging-capable full reader.
      int childNodesCount = this.getChildNodesCount();
      switch (this._Mode)
      {
        case EnumImportMode.ALL:
          this._BusinessCore.ExchangeAllMode = true;
          // ALL mode compares every stored object of the type, so the full reader and
          // ExchangeAllMode are used regardless of the record count.
          dataReader = new AllItemsReaderForImport(isobjecttype.PrimaryKey, _BusinessCore, _Data, props);
          break;
        case Importer.EnumImportMode.CHANGES:
          dataReader = this.createItemsReaderForChanges(isobjecttype, props, childNodesCount);
          break;
        case Importer.EnumImportMode.BIND:
          dataReader = new BindItemsReaderForImport(isobjecttype.PrimaryKey, _BusinessCore, _Data, ExchConfig);
          break;
        case Importer.EnumImportMode.BIND_CHANGES:
          // A small bind-changes document is imported item by item as plain CHANGES. _Mode is
          // rewritten, so ImportData takes its non-bind branches for these records.
          if (childNodesCount < GetChangeReaderLimitCount(this._UserData))
          {
            dataReader = new ChangeItemReader(isobjecttype.PrimaryKey, _BusinessCore, _Data);
            this._Mode = EnumImportMode.CHANGES;
            this._BusinessCore.ExchangeAllMode = false;
          }
          else
          {
            dataReader = new BindItemsReaderForImport(isobjecttype.PrimaryKey, _BusinessCore, _Data, ExchConfig);
          }
          break;
      }
      // The second test keeps the bind reader out of the paging switch. Paging is enabled by a
      // boxed true in the ImportPagingEnabled action parameter or by the PagingEnabled property.
      if ((dataReader is AllItemsReaderForImport) && !(dataReader is BindItemsReaderForImport))
      {
        if (_UserData != null && _UserData.ActionParams != null && _UserData.ActionParams.ContainsKey("ImportPagingEnabled"))
          if (_UserData.ActionParams["ImportPagingEnabled"] is bool)
          {
            bool importPagingEnabled = (bool)_UserData.ActionParams["ImportPagingEnabled"];
            if (importPagingEnabled) (dataReader as AllItemsReaderForImport).PagingEnabled = true;
          }
        if (this.PagingEnabled)
          (dataReader as AllItemsReaderForImport).PagingEnabled = true;
      }
      // Default props must be set before ReadObjectInfo. The identity-reading handler is detached
      // afterwards, so OnReadIdentities only fires during this step.
      dataReader.DefaultProps = props;
      (dataReader as IImportItems).OnReadIdentities += new Quaretix.InShop.DataExchange.ReadIdentities(this.CatchReadIdentities);
      (dataReader as IImportItems).ReadObjectInfo();
      (dataReader as IImportItems).OnReadIdentities -= new Quaretix.InShop.DataExchange.ReadIdentities(this.CatchReadIdentities);
      // ActionName must be set before Import, because ToUpper on null throws here.
      // PRODUCTPROPERTIES turns caching on without restricting the cacheable types.
      this._BusinessCore.ISObjectCachingEnabled = (this._BusinessCore.ISObjectCachingEnabled || (this._ActionName.ToUpper() == "PRODUCTPROPERTIES"));
      // Product imports that are not already caching get a cache limited to languages, currencies,
      // price lists, properties and storerooms.
      if (!_BusinessCore.ISObjectCachingEnabled)
        if (isobjecttype.IDISObjectType == (int)InShopObjectType.IS_Product)
        {
          _BusinessCore.ISObjectCachingEnabled = true;
          _BusinessCore.CacheableISObjects = new Type[] { typeof(Language), typeof(Currency),
          	typeof(PriceList), typeof(Property), typeof(Storeroom) };
        }
      // Resetting the counters makes the hit ratio logged below describe this run only.
      _BusinessCore.ResetContainerCounter();
      EnumFinishState result = this.ImportData(dataReader, recordCounts);
      if (result == EnumFinishState.CANCELLED)
        this._cancelled = true;
      releaseDataDocument();
      if (_BusinessCore.ISObjectCachingEnabled)
      {
        double successRatio = 0;
        // Hit ratio in percent. For example, 800 gets and 600 hits log 75.0%, and no gets at all
        // log 0.
        if (_BusinessCore.ContainerGetCount > 0) successRatio = 100.0 * _BusinessCore.ContainerHitCount / _BusinessCore.ContainerGetCount;
        DebugLog(string.Format("ISObjectCaching - count of get: {0}, count of hit: {1}, success ratio: {2:f1}%",
          _BusinessCore.ContainerGetCount, _BusinessCore.ContainerHitCount, successRatio));
      }
      // Caching and the manufacturer cache are switched off and emptied whatever they were before
      // Import, so a caller that had caching on finds it off afterwards.
      _BusinessCore.ISObjectCachingEnabled = false;
      _BusinessCore.ClearContainer();
      _BusinessCore.ClearManufacturerCache();
      _BusinessCore.CanUseManufacturerCache = false;
      return result;
    }

    /// <summary>
    /// Async counterpart of Import with the same sequence. It awaits the document load, the record
    /// count, identity reading and ImportDataAsync, and keeps IsAsyncAction set on the core until
    /// the finally block clears it, even for the SKIPPED return and for exceptions.
    /// </summary>
    public async Task<EnumFinishState> ImportAsync(string ConfigName)
    {
      _BusinessCore.IsAsyncAction = true;
      try
      {
        // Only the PRODUCT configuration, compared case-insensitively, may use the manufacturer
        // cache during an async run. A null ConfigName throws here.
        _BusinessCore.CanUseManufacturerCache = (ConfigName.ToUpper() == "PRODUCT");
        this._ConfigName = ConfigName;
        _BusinessCore.IsImport = true;
        if (this._cancelled)
          return EnumFinishState.SKIPPED;
        if (OnInitAction != null)
          OnInitAction(-1);
        List<DefaultProps> props = null;
        this.isobjecttype = StaticFuncs.GetIsObjectType(_BusinessCore, ConfigName, out props);
        if (isobjecttype == null)
          throw new EISObjectTypeNotExists(ConfigName);
        RecordCounts recordCounts;
        if (this._UserData != null && this._UserData.RecordCounts != null)
        {
          this._UserData.RecordCounts.EnsureObjectType(isobjecttype.IDISObjectType);
          recordCounts = this._UserData.RecordCounts[isobjecttype.IDISObjectType];
        }
        else
          recordCounts = new RecordCounts();
        this._RecordCounts = recordCounts;
        // The awaited loader lets a file-based holder load asynchronously. The XSL route still
        // loads synchronously inside it.
        await this.loadDataDocumentAsync();
        if (this._XslTransformFile != string.Empty) this.TransformXml();
        SetDocumentMode(ExchConfig);
        this._BusinessCore.IsAllImportMode = this._Mode == EnumImportMode.ALL;

        if ((ExchConfig != null) && ExchConfig.PreImport)
          LoadPreImportMethod(ExchConfig);

        IObjectReader dataReader = null;
        // The holder's record nodes are awaited so the reader choice below uses the real record
        // count.
        int childNodesCount = await this.getChildNodesCountAsync();
        switch (this._Mode)
        {
          case EnumImportMode.ALL:
            this._BusinessCore.ExchangeAllMode = true;
            dataReader = new AllItemsReaderForImport(isobjecttype.PrimaryKey, _BusinessCore, _Data, props);
            break;
          case Importer.EnumImportMode.CHANGES:
            dataReader = this.createItemsReaderForChanges(isobjecttype, props, childNodesCount);
            break;
          case Importer.EnumImportMode.BIND:
            dataReader = new BindItemsReaderForImport(isobjecttype.PrimaryKey, _BusinessCore, _Data, ExchConfig);
            break;
          case Importer.EnumImportMode.BIND_CHANGES:
            // Same downgrade rule as the synchronous Import: fewer records than the limit means
            // item-by-item change reading in CHANGES mode.
            if (childNodesCount < GetChangeReaderLimitCount(this._UserData))
            {
              dataReader = new ChangeItemReader(isobjecttype.PrimaryKey, _BusinessCore, _Data);
              this._Mode = EnumImportMode.CHANGES;
              this._BusinessCore.ExchangeAllMode = false;
            }
            else
            {
              dataReader = new BindItemsReaderForImport(isobjecttype.PrimaryKey, _BusinessCore, _Data, ExchConfig);
            }
            break;
        }
        if ((dataReader is AllItemsReaderForImport) && !(dataReader is BindItemsReaderForImport))
        {
          if (_UserData != null && _UserData.ActionParams != null && _UserData.ActionParams.ContainsKey("ImportPagingEnabled"))
            if (_UserData.ActionParams["ImportPagingEnabled"] is bool)
            {
              bool importPagingEnabled = (bool)_UserData.ActionParams["ImportPagingEnabled"];
              if (importPagingEnabled) (dataReader as AllItemsReaderForImport).PagingEnabled = true;
            }
          if (this.PagingEnabled)
            (dataReader as AllItemsReaderForImport).PagingEnabled = true;
        }
        dataReader.DefaultProps = props;
        (dataReader as IImportItems).OnReadIdentities += new Quaretix.InShop.DataExchange.ReadIdentities(this.CatchReadIdentities);
        // Identities are read asynchronously while OnReadIdentities is relayed, and the relay is
        // removed right after.
        await (dataReader as IImportItems).ReadObjectInfoAsync();
        (dataReader as IImportItems).OnReadIdentities -= new Quaretix.InShop.DataExchange.ReadIdentities(this.CatchReadIdentities);
        this._BusinessCore.ISObjectCachingEnabled = (this._BusinessCore.ISObjectCachingEnabled || (this._ActionName.ToUpper() == "PRODUCTPROPERTIES"));
        if (!_BusinessCore.ISObjectCachingEnabled)
          if (isobjecttype.IDISObjectType == (int)InShopObjectType.IS_Product)
          {
            _BusinessCore.ISObjectCachingEnabled = true;
            _BusinessCore.CacheableISObjects = new Type[] { typeof(Language), typeof(Currency),
          	typeof(PriceList), typeof(Property), typeof(Storeroom) };
          }
        _BusinessCore.ResetContainerCounter();
        // The async import may write change objects on a cloned core in the background, and it
        // returns only after that work has been awaited.
        EnumFinishState result = await this.ImportDataAsync(dataReader, recordCounts);
        if (result == EnumFinishState.CANCELLED)
          this._cancelled = true;
        releaseDataDocument();
        if (_BusinessCore.ISObjectCachingEnabled)
        {
          double successRatio = 0;
          if (_BusinessCore.ContainerGetCount > 0) successRatio = 100.0 * _BusinessCore.ContainerHitCount / _BusinessCore.ContainerGetCount;
          DebugLog(string.Format("ISObjectCaching - count of get: {0}, count of hit: {1}, success ratio: {2:f1}%",
            _BusinessCore.ContainerGetCount, _BusinessCore.ContainerHitCount, successRatio));
        }
        _BusinessCore.ISObjectCachingEnabled = false;
        _BusinessCore.ClearContainer();
        _BusinessCore.ClearManufacturerCache();
        _BusinessCore.CanUseManufacturerCache = false;
        return result;
      }
      finally
      {
        _BusinessCore.IsAsyncAction = false;
      }
    }

    /// <summary>
    /// Picks the reader for CHANGES mode. Product imports with BatchChangeReaderEnabled always get
    /// BatchChangeItemReader. Otherwise fewer records than the limit get ChangeItemReader, stock
    /// imports get PartialItemsReaderForImport, and everything else gets AllItemsReaderForImport.
    /// </summary>
    private IObjectReader createItemsReaderForChanges(ISObjectType isObjectType, List<DefaultProps> props, int childNodesCount)
    {
      IObjectReader result;
      if ((isObjectType.IDISObjectType == (int)InShopObjectType.IS_Product) && this.BatchChangeReaderEnabled)
      {
        // This reader is built from the object type ID rather than the primary key, unlike the
        // other readers.
        result = new BatchChangeItemReader(isObjectType.IDISObjectType, _BusinessCore, _Data);
      }
      else if (childNodesCount < GetChangeReaderLimitCount(this._UserData))
      {
        result = new ChangeItemReader(isObjectType.PrimaryKey, _BusinessCore, _Data);
        // Only this branch clears ExchangeAllMode. The larger-document branches leave it as it
        // was.
        _BusinessCore.ExchangeAllMode = false;
      }
      else
      {
        // For example, 1200 stock records with a limit of 1000 reach this branch and use the
        // partial reader.
        if (isObjectType.IDISObjectType == (int)InShopObjectType.IS_Stock)
        {
          result = new PartialItemsReaderForImport(isObjectType.PrimaryKey, _BusinessCore, _Data, props);
        }
        else
        	result = new AllItemsReaderForImport(isObjectType.PrimaryKey, _BusinessCore, _Data, props);
      }
      return result;
    }

    /// <summary>
    /// Only string.Empty counts as "no transform". Any other value, including null, sends the
    /// loader down the plain-document route and makes Import call TransformXml.
    /// </summary>
    public string XslTransformFile
    {
      get
      {
        return _XslTransformFile;
      }
      set
      {
        _XslTransformFile = value;
      }
    }
    /// <summary>
    /// Runs the XSL transform over the loaded document and replaces _Data with the parsed output.
    /// The output has to be a well-formed document with a single root, otherwise Load throws.
    /// </summary>
    private void TransformXml()
    {
      XslCompiledTransform xslt = new XslCompiledTransform();
      xslt.Load(_XslTransformFile);
      MemoryStream ms = new MemoryStream();
      // A null encoding makes XmlTextWriter write UTF-8 without a declaration of its own, so the
      // parser below reads the bytes as UTF-8.
      XmlTextWriter xmlWriter = new XmlTextWriter(ms, null);
      xslt.Transform(_Data, xmlWriter);
      // The flush pushes the writer's buffered output into the stream, and the rewind is needed
      // because Load reads from the current position; without either step, Load would see an empty
      // or partial stream.
      xmlWriter.Flush();
      ms.Position = 0;
      _Data = new XmlDataDocument();
      // BaseStream is the memory stream created above, so this parses exactly the transform
      // output.
      _Data.Load(xmlWriter.BaseStream);
      xmlWriter.Close();
    }

    /// <summary>
    /// Appears in logs and error rows, and drives special cases: PRODUCTPROPERTIES enables caching
    /// (compared case-insensitively), and ACTIONDISCOUNT enables duplicate-discount replacement
    /// (compared exactly).
    /// </summary>
    public string ActionName
    {
      get
      {
        return _ActionName;
      }
      set
      {
        _ActionName = value;
      }
    }
    /// <summary>
    /// Its RootItem is passed to every LoadFromXml and ClearCollections call, so it must be set
    /// whenever records are loaded. Mode detection and the pre-import hook tolerate null.
    /// </summary>
    public ExchConfig ExchConfig
    {
      get
      {
        return _config;
      }
      set
      {
        _config = value;
      }
    }
    public EnumLocalImportVersionRule localRule
    {
      get
      {
        return _LocalRule;
      }
      set
      {
        _LocalRule = value;
      }
    }
    public EnumServerImportVersionRule ServerRule
    {
      get
      {
        return _ServerRule;
      }
      set
      {
        _ServerRule = value;
      }
    }

    /// <summary>
    /// Filled by InsertPictureInfo when both CreatePictureList and AddToPictureListEnabled are
    /// true. This class never clears it, so entries accumulate across runs.
    /// </summary>
    public List<PictureInfo> PicturesInfos
    {
      get { return _PicturesInfos; }
    }
    public bool CreatePictureList
    {
      get { return _CreatePictureList; }
      set { _CreatePictureList = value; }
    }
    public bool AddToPictureListEnabled
    {
      get { return _AddToPictureListEnabled; }
      set { _AddToPictureListEnabled = value; }
    }
    /// <summary>
    /// Adds the object's picture infos with a non-empty Path to the shared list under a lock. When
    /// FileDirectory is set, the object's file paths are rebased through ReUpdateFilePaths after
    /// the infos have been read.
    /// </summary>
    private void InsertPictureInfo(BaseBusinessObject busObject)
    {
      PictureInfo[] infos = busObject.GetPictureInfos();
      if (!string.IsNullOrEmpty(_FileDirectory)) busObject.ReUpdateFilePaths(_FileDirectory);
      if (infos != null)
      {
        lock (_PicturesInfos)
        {
          foreach (PictureInfo info in infos)
          {
            if (info.Path != string.Empty)
            {
              _PicturesInfos.Add(info);
            }
          }
        }
      }
    }
    /// <summary>
    /// When non-empty, every object passed to InsertPictureInfo gets ReUpdateFilePaths with this
    /// directory.
    /// </summary>
    public string FileDirectory
    {
      get { return _FileDirectory; }
      set { _FileDirectory = value; }
    }
    /// <summary>
    /// Enables the storeroom-merge handling for products whose catalogue number already exists:
    /// DoBeforeImportProduct, OnAddingNewProduct and the DoOnDuplicateCatalogueNumber methods.
    /// </summary>
    public bool AllowDuplicateCatalogueNumberFromDifferentStorerooms { get; set; }
    /// <summary>
    /// Creates the table on first use. Code that must not create it reads
    /// _DuplicateCatalogueNumbers directly instead.
    /// </summary>
    private DuplicateCatalogueNumberTable DuplicateCatalogueNumbers
    {
      get
      {
        if (_DuplicateCatalogueNumbers == null) _DuplicateCatalogueNumbers = new DuplicateCatalogueNumberTable();
        return _DuplicateCatalogueNumbers;
      }
    }
    /// <summary>
    /// When set, updated objects that are ISObjectBase get DisableChangeMark before their record is
    /// loaded.
    /// </summary>
    public bool DisableChangeMark { get; set; }

    /// <summary>
    /// Second log target. The async message overload and both error overloads also write to it,
    /// while the synchronous message overload writes only to the core's logger.
    /// </summary>
    public ILogger Logger { get; set; }
    private void DebugLog(string line)
    {
      if (_BusinessCore.Logger != null) _BusinessCore.Logger.Write(line);
    }
    private async Task DebugLogAsync(string line)
    {
      if (_BusinessCore.Logger != null) await _BusinessCore.Logger.WriteAsync(line);
      if (this.Logger != null) this.Logger.Write(line);
    }
    private void DebugLog(string line, Exception e)
    {
      if (_BusinessCore.Logger != null) _BusinessCore.Logger.LogError(line, e);
      if (this.Logger != null) this.Logger.Write(line, e);
    }
    private async Task DebugLogAsync(string line, Exception e)
    {
      if (_BusinessCore.Logger != null) await _BusinessCore.Logger.LogErrorAsync(line, e);
      if (this.Logger != null) this.Logger.Write(line, e);
    }

    /// <summary>
    /// Runs one import. Pass one walks the reader's stored objects, updating those matched by
    /// lowercased external ID and deleting, clearing or ignoring the unmatched ones. Paged deletes
    /// are done afterwards. Pass two creates objects from records still holding a node, and a final
    /// phase saves the objects that failed with known conflicts once more. Returns SUCCESS,
    /// WITHERRORS or CANCELLED.
    /// </summary>
    private EnumFinishState ImportData(IObjectReader dataReader, RecordCounts recordCounts)
    {
      EnumFinishState state = EnumFinishState.UNDEFINED;
      BaseObjectInfo info = null;
      bool Cancel = false;
      int position = 0;
      // Identities from the document, keyed by lowercased external ID, each a BaseObjectInfo
      // carrying the record node.
      Hashtable identities = (dataReader as IImportItems).IDs;
      // An enabled cache is replaced by an empty, disabled CacheManager. This class does not
      // restore the previous cache.
      if (this._BusinessCore.Cache.Enabled)
      {
        this._BusinessCore.Cache = new Misc.Cache.CacheManager("CacheEmpty", "CacheEmpty");
        this._BusinessCore.Cache.Enabled = false;
      }
      DebugLog(@"ImportData START: Action=" + ActionName + ", dataReader.count=" + dataReader.Count.ToString() + ", identities.Count=" + identities.Count.ToString());
      if (OnInitActionCount != null)
        OnInitActionCount(dataReader.Count + identities.Count);
      if (OnInitCompare != null)
        OnInitCompare(dataReader.Count, out Cancel);
      if (Cancel)
        return EnumFinishState.CANCELLED;
      if (dataReader.Collection != null) DebugLog("  UsedQuery: " + dataReader.Collection.UsedQuery);
      DateTime importStart = DateTime.Now;
      RecordCounts currentCounter;
      // Without a supplied counter a fresh one is used directly. With one, a child counter
      // collects this run's figures, and it is detached again at the end of a completed run.
      if (recordCounts == null)
      {
        recordCounts = new RecordCounts();
        currentCounter = recordCounts;
      }
      else
      {
        recordCounts.ChildCounter = new RecordCounts();
        currentCounter = recordCounts.ChildCounter;
      }
      recordCounts.ResetCurrent();
      int newcount = identities.Count;
      int c = dataReader.Count;
      bool isFirstImport = false;
      // A counter whose TotalCountInFile is still 0 marks the first run for this type. For
      // example, a file of 300 records against 280 stored objects stores 300 and 280, and
      // existing, unchanged and ignored counts then go to the global counter instead of the child.
      // A file with no identities leaves the total at 0, so the next run is treated as first as
      // well.
      if (recordCounts.TotalCountInFile == 0)
      {
        recordCounts.TotalCountInFile = identities.Count;
        recordCounts.OriginalCountInDB = c;
        isFirstImport = true;
      }
      // With a paging reader, deletions are collected into deleteList and deleteLaterList and
      // carried out after the first pass instead of inside it.
      bool isPaging = false;
      if (dataReader is AllItemsReader)
      {
        isPaging = (dataReader as AllItemsReader).PagingEnabled;
      }
      int successUpdated = 0;
      int successAdded = 0;
      DateTime LastPositionUpdatedTime = DateTime.Now;
      List<BaseObjectDataInfo> deleteList = null;
      List<ISObjectBase> deleteLaterList = null;
      if (isPaging)
      {
        deleteList = new List<BaseObjectDataInfo>();
        deleteLaterList = new List<ISObjectBase>();
      }
      List<BaseBusinessObject> problematicobjects = new List<BaseBusinessObject>();
      // The reader's query is kept only for the diagnostic message thrown when the reader returns
      // null.
      string cntQuery = string.Empty;
      if (dataReader is AllItemsReader)
      {
        AllItemsReader aiReader = dataReader as AllItemsReader;
        cntQuery = aiReader.Collection.UsedQuery;
      }
      // The main storeroom is looked up only for product imports. IDMainStoreroom stays 0 when
      // there is none, so no storeroom ID matches it.
      bool isProductImport = ((int)InShopObjectType.IS_Product == isobjecttype.IDISObjectType);
      int IDMainStoreroom = 0;
      Storeroom mainStoreroom = null;
      if (isProductImport) mainStoreroom = this._BusinessCore.GetMainStoreroom();
      if (mainStoreroom != null) IDMainStoreroom = mainStoreroom.IDStoreroom;
      // Created on the first duplicate-catalogue-number error. It resolves circular
      // catalogue-number updates among the retried products before they are saved again.
      CircularProductsUpdateResolver duplicateProductsResolver = null;
      for (int i = 0; i < dataReader.Count; i++)
      {
        _BusinessCore.WriteTracer("ImportData", ActionName, i.ToString());
        bool ignoredRecord = false;
        bool loadFromXmlDisabled = false;
        // Position advances once per reader item, once more for a matched record, and once per
        // record added in pass two. For example, 10 stored objects with 6 matched and 4 new
        // records end pass one at 16 and pass two at 20, which equals the reader count plus the
        // identity count.
        position++;
        try
        {
          BaseBusinessObject o = dataReader.GetObject(i);
          // A null object is thrown as NullReferenceException with the paging state, counts and
          // queries. The enclosing try has only a finally, so this aborts the whole import.
          if (o == null)
          {
            string lastUsedQuery = string.Empty;
            if (dataReader is AllItemsReader)
            {
              AllItemsReader aiReader = dataReader as AllItemsReader;
              lastUsedQuery = aiReader.Collection.UsedQuery;
            }
            int deleteListCount = -1;
            if (deleteList != null) deleteListCount = deleteList.Count;
            throw new NullReferenceException("Objekt vraceny DataReaderem je NULL. isPaging=" + isPaging.ToString() +
              ", Count=" + dataReader.Count.ToString() + ", Index=" + i.ToString() + ", Deleted count=" + recordCounts.DeletedCount.ToString() +
              ", DeleteList.Count=" + deleteListCount.ToString() + "\n  - CountQuery: " + cntQuery + "\n\n  - Last used query: " + lastUsedQuery + "\n");
          }
          EnumSaveState recordAction = EnumSaveState.ssIgnore;
          bool recordWasAlreadyEdited = false;
          // The object is prepared for update and receives the configuration's initial properties
          // before its external ID is read and matched.
          o.PrepareForUpdate();
          if (o is ISObjectBase) StaticFuncs.SetInitProps(_BusinessCore, _ConfigName, o as ISObjectBase);
          string externalid = this.getExternalID(o);
          string lExternalID = externalid.ToLower();
          DebugLog(@"- importing object uid=" + externalid);
          // The reader can yield objects that are not stored yet. IsInserted marks those, and
          // DoBeforeImportProduct may change this value below.
          bool isInsert = o.IsInserted;
          BaseObjectInfo currentIdentityInXML = null;
          if (identities.ContainsKey(lExternalID))
            currentIdentityInXML = identities[lExternalID] as BaseObjectInfo;
          // Duplicate-catalogue handling applies to products that are new or matched to a record.
          // It may ignore the record, turn an insert into an update of a merged product, or switch
          // loading off in favour of a plain save.
          if (AllowDuplicateCatalogueNumberFromDifferentStorerooms && isProductImport)
            if (isInsert || (currentIdentityInXML != null))
            {
              BeforeImportProductResult beforeImportResult = DoBeforeImportProduct(o as Product, currentIdentityInXML, mainStoreroom);
              if (beforeImportResult.IsChange)
              {
                ignoredRecord = beforeImportResult.IgnoredRecord;
                isInsert = beforeImportResult.IsInsert;
                loadFromXmlDisabled = beforeImportResult.LoadFromXmlDisabled;
                if (beforeImportResult.ReplaceByProduct != null) o = beforeImportResult.ReplaceByProduct;
              }
            }
          // Inserts are blocked. A matched record's node is cleared so pass two does not create it
          // either, and the record counts as ignored new even though successUpdated still
          // increments.
          if (this.InsertDisabled && isInsert)
          {
            if (currentIdentityInXML != null)
            {
              position++;
              currentIdentityInXML.Node = null;
            }
            DebugLog("  adding disabled, ignoring");
            IncIgnoredNewCounter(recordCounts, currentCounter, isFirstImport, EnumSaveState.ssInsert, o);
            successUpdated++;
          }
          else
          {
            try
            {
              if (currentIdentityInXML != null)
              {
                // Each matched record leaves the count of new records passed to OnInitAdd, and
                // advances position a second time.
                newcount--;
                position++;
                DebugLog("  externalid found in xml");
                // Only objects that are already stored count as existing, so matched new objects
                // are left out of that figure.
                if (!o.IsInserted)
                {
                  IncExistingCounter(recordCounts, currentCounter, isFirstImport);
                }
                recordWasAlreadyEdited = false;
                if (isInsert)
                  recordAction = EnumSaveState.ssInsert;
                else
                {
                  recordAction = EnumSaveState.ssUpdate;
                  // True when the object was created or changed on or after the core's
                  // DateImportStart, meaning an earlier run of this exchange already touched it.
                  // IncUpdateCounter then books it on the child counter.
                  recordWasAlreadyEdited = getWasObjectAlreadyEdited(o);
                }
                // With OnlyInsert, stored objects are left as they are, while objects not yet
                // stored still load from the record.
                if (!OnlyInsert || o.IsInserted)
                {
                  // Bind modes load an ISObject directly. Other object kinds load only when
                  // already stored, and a new one is counted as ignored new. When
                  // DoBeforeImportProduct disabled loading, Save is called instead.
                  if (_Mode == EnumImportMode.BIND || _Mode == EnumImportMode.BIND_CHANGES)
                  {
                    info = currentIdentityInXML;
                    if (o is ISObject)
                    {
                      if (!loadFromXmlDisabled) (o as ISObject).LoadFromXml((XmlElement)info.Node, this.ExchConfig.RootItem);
                      else o.Save();
                      IncUpdateCounter(recordCounts, currentCounter, o, importStart, isFirstImport, recordWasAlreadyEdited, recordAction);
                    }
                    else
                    {
                      if (!o.IsInserted)
                      {
                        if (DisableChangeMark && o is ISObjectBase) (o as ISObjectBase).DisableChangeMark();
                        recordAction = EnumSaveState.ssUpdate;
                        if (!loadFromXmlDisabled) (o as ISObjectBase).LoadFromXml((XmlElement)info.Node, this.ExchConfig.RootItem);
                        else o.Save();
                        if (CreatePictureList && AddToPictureListEnabled) InsertPictureInfo(o);
                        IncUpdateCounter(recordCounts, currentCounter, o, importStart, isFirstImport, recordWasAlreadyEdited, recordAction);
                      }
                      else
                      {
                        recordCounts.IncIgnoredNewCount();
                      }
                    }
                    // Releasing the node retires this record before pass two, which only adds
                    // records whose node is still present.
                    info.releaseNode();
                    if (recordAction == EnumSaveState.ssInsert) successAdded++;
                    else successUpdated++;
                  }
                  else
                  {
                    info = currentIdentityInXML;
                    // Outside bind modes a new object is prefilled and treated as an insert,
                    // unless DoBeforeImportProduct marked the record as ignored.
                    if (o.IsInserted)
                    {
                      if (!ignoredRecord)
                      {
                        DebugLog("  adding new record: " + externalid);
                        o.PrefillValues();
                        recordAction = EnumSaveState.ssInsert;
                      }
                      else
                      {
                        DebugLog("  adding new record is ignored: " + externalid);
                        recordAction = EnumSaveState.ssIgnore;
                      }
                    }
                    else
                    {
                      DebugLog("  editing record: " + externalid);
                      recordAction = EnumSaveState.ssUpdate;
                      if (DisableChangeMark && o is ISObjectBase) (o as ISObjectBase).DisableChangeMark();
                    }
                    if (!(_Mode == EnumImportMode.BIND || _Mode == EnumImportMode.BIND_CHANGES))
                    {
                      bool canLoad = !ignoredRecord;
                      // With paging in CHANGES mode, a record whose Deleted attribute parses as
                      // true is not loaded. Its object is queued in deleteList and deleted after
                      // the pass.
                      if (isPaging && this._Mode == EnumImportMode.CHANGES)
                      {
                        if (info.Node.Attributes["Deleted"] != null)
                        {
                          bool isDeleting = StaticFunctions.BoolFromString(info.Node.Attributes["Deleted"].Value);
                          if (isDeleting && o is ISObjectBase)
                          {
                            canLoad = false;
                            lock (deleteList)
                            {
                              deleteList.Add(new BaseObjectDataInfo(info, o as ISObjectBase));
                            }
                          }
                        }
                      }
                      // An ignored record is neither loaded nor saved. When loading is disabled
                      // the object is saved as it stands, and pictures are collected only after a
                      // load or save.
                      if (canLoad)
                      {
                        if (!loadFromXmlDisabled)
                        {
                          DebugLog("  calling LoadFromXml");
                          o.LoadFromXml((XmlElement)info.Node, this.ExchConfig.RootItem);
                          DebugLog("  SUCCESS LoadFromXml");
                        }
                        else o.Save();
                        if (CreatePictureList && AddToPictureListEnabled) InsertPictureInfo(o);
                      }
                    }
                    info.releaseNode();
                    // An insert counts toward successAdded, and any non-ignored update toward
                    // successUpdated. An ignored record counts only as ignored new.
                    if (recordAction == EnumSaveState.ssInsert) successAdded++;
                    else if (!ignoredRecord) successUpdated++;
                    if (!ignoredRecord)
                      IncUpdateCounter(recordCounts, currentCounter, o, importStart, isFirstImport, recordWasAlreadyEdited, recordAction);
                    else
                    {
                      recordCounts.IncIgnoredNewCount();
                    }
                  }
                }
                else
                {
                  // OnlyInsert blocked the update of a stored object, so it is counted as ignored
                  // editing and its record is retired.
                  recordCounts.IncIgnoredEditingCount();
                  DebugLog("  editing disabled, record ignored: " + externalid);
                  info = (BaseObjectInfo)identities[lExternalID];
                  info.releaseNode();
                }
              }
              else
              {
                // The object is stored but absent from the document. With DeleteDisabled and
                // ClearCollections it is cleared. Otherwise, unless OnlyInsert or DeleteDisabled
                // forbid it, the data connector may veto the delete, and only ALL mode goes on to
                // delete.
                recordAction = EnumSaveState.ssDelete;
                bool deleted = false;
                bool deleteLater = false;
                if (this.DeleteDisabled && ClearCollections)
                {
                  if (o.ClearCollections(ExchConfig.RootItem)) recordCounts.IncClearedCount();
                }
                else if ((!this.OnlyInsert) && (!this.DeleteDisabled))
                {
                  bool canDelete = true;
                  if (_UserData != null && _UserData.DataConnector != null)
                    canDelete = _UserData.DataConnector.GetCanDeleteItem(o, this._ConfigName, this.ExchConfig.RootItem, (int)_Mode);
                  if (canDelete)
                  {
                    // In CHANGES and bind modes an unmatched object reaches neither the deleted
                    // nor the deferred path, so it ends up counted as ignored deleting.
                    if (_Mode == EnumImportMode.ALL)
                    {
                      bool isBuilt = false;
                      if (o is ISObjectBase) isBuilt = (o as ISObjectBase).ISObject.BuiltIn;
                      if (o is ISObject) isBuilt = (o as ISObject).BuiltIn;
                      // Built-in objects are never deleted. The protection level then decides:
                      // xPRIVATE, PRIVATE and LINK require the ImportDeleteUsers master exchange
                      // mode, and UNIQUE, SYSTEM and BUILTIN are always kept.
                      if (!isBuilt)
                      {
                        canDelete = true;
                        ISObject isObject = null;
                        if (o is ISObjectBase)
                        {
                          isObject = (o as ISObjectBase).ISObject;
                        }
                        else if (o is ISObject)
                        {
                          isObject = o as ISObject;
                        }
                        if (isObject != null)
                        {
                          switch (isObject.OriginalProtectionLevel)
                          {
                            case ISObject.EnumProtectionLevel.xPRIVATE:
                            case ISObject.EnumProtectionLevel.PRIVATE:
                            case ISObject.EnumProtectionLevel.LINK:
                              if (!this._BusinessCore.IsMasterExchangeMode(BusinessCore.EnumMasterMode.ImportDeleteUsers))
                              {
                                canDelete = false;
                                deleteLater = false;
                              }
                              break;
                            case ISObject.EnumProtectionLevel.UNIQUE:
                            case ISObject.EnumProtectionLevel.SYSTEM:
                            case ISObject.EnumProtectionLevel.BUILTIN:
                              canDelete = false;
                              deleteLater = false;
                              break;
                          }
                        }
                        // Under paging, deletable ISObjectBase objects are deferred to
                        // deleteLaterList. Other object kinds are still deleted inline.
                        if (canDelete & isPaging)
                          if (o is ISObjectBase)
                          {
                            canDelete = false;
                            deleteLater = true;
                            lock (deleteLaterList)
                            {
                              deleteLaterList.Add(o as ISObjectBase);
                            }
                          }
                        if (canDelete)
                        {
                          // Deletion means flagging the object and saving it. The saved flag is
                          // what IncDeletedCount reports.
                          o.SignedAsDeleted();
                          o.Save();
                          deleted = true;
                        }
                      }
                      // Every ALL-mode unmatched object that passed the connector check counts
                      // toward successUpdated, including protected or built-in ones that were
                      // kept.
                      successUpdated++;
                    }
                  }
                }
                // Deferred objects are counted later, when their delete actually runs. Everything
                // else that was not deleted counts as ignored deleting.
                if (deleted)
                  recordCounts.IncDeletedCount();
                else if (!deleteLater)
                  recordCounts.IncIgnoredDeletingCount();
              }
            }
            catch (Exception e)
            {
              // Errors that only mean "try again later" queue the object in problematicobjects to
              // be saved after both passes. Only the errors left over are recorded as import
              // errors, and an error-row write failure propagates out of the loop.
              bool ignoreError = false;
              DebugLog("ERROR saving record " + externalid + ": ", e);
              // The last-department and last-categorization errors are queued, so the object can
              // be saved again after the rest of the document has been applied.
              if (StaticFunctions.ExceptionDeepSearch(e, "EDELETELASTDEPARTMENT"))
              {
                lock (problematicobjects)
                {
                  problematicobjects.Add(o);
                }
              }
              else if (StaticFunctions.ExceptionDeepSearch(e, "EDELETELASTCATEGORIZATION"))
              {
                lock (problematicobjects)
                {
                  problematicobjects.Add(o);
                }
              }
              else if (o is Discount && this.ActionName == "ACTIONDISCOUNT" && StaticFunctions.ExceptionDeepSearch(e, "DuplicatedStrExternalID"))
              {
              	Discount existingDiscount = _BusinessCore.GetISObjectByExternalID(typeof(Discount), externalid, false) as Discount;
              	if (existingDiscount != null)
              	{
	                existingDiscount.SignedAsDeleted();
	                existingDiscount.Save();
              	}
                lock (problematicobjects)
                {
                  problematicobjects.Add(o);
                }
              }
              else if (StaticFunctions.ExceptionDeepSearch(e, "DUPLICATECATALOGUENUMBER"))
              {
                if (o is Product)
                {
                  Product p = (Product)o;
                  try
                  {
                    Product draftProduct = this._BusinessCore.GetDraftProduct(p.CatalogueNumber);
                    if (draftProduct != null && draftProduct.ISObject.IsDraft && !draftProduct.HasOriginalObject())
                    {
                      draftProduct.SignedAsDeleted();
                      draftProduct.Save();
                    }
                    else if (this.AllowDuplicateCatalogueNumberFromDifferentStorerooms)
                    {
                      ignoreError = DoOnDuplicateCatalogueNumber(p, recordCounts);
                    }
                    if (!ignoreError)
                    {
                      if (duplicateProductsResolver == null) duplicateProductsResolver = new CircularProductsUpdateResolver();
                      try
                      {
                        duplicateProductsResolver.Add(p);
                      }
                      catch (Exception exc)
                      {
                        // A product the resolver rejects is only logged as an import error; it
                        // still goes to problematicobjects.
                        WriteImportError(exc, externalid, ActionName, "CatNo='" + p.CatalogueNumber + "'");
                      }
                    }
                  }
                  catch (EdbItmNotExists)
                  { }
                }
                if (!ignoreError)
                {
                  lock (problematicobjects)
                  {
                    problematicobjects.Add(o);
                  }
                }
              }
              else
              {
                // A reader error flagged breakOnError aborts the whole import. Any other leftover
                // error marks the run WITHERRORS and is written as an error row.
                if (e is EXmlInshopDocumentReader && (e as EXmlInshopDocumentReader).breakOnError)
                {
                  throw;
                }
                state = EnumFinishState.WITHERRORS;
                string pIdent = string.Empty;
                try
                {
                  // The protocol identity is the object's ProtocolIdentity, or the external ID for
                  // other object kinds. Orders also get their document number, and any failure
                  // while building it is ignored.
                  pIdent = o is ISObjectBase ? (o as ISObjectBase).ProtocolIdentity : externalid;
                  if ((o is Order) && !string.IsNullOrEmpty((o as Order).DocumentNumber))
                  {
                    pIdent = pIdent + ", DocNum='" + (o as Order).DocumentNumber + "'";
                  }
                }
                catch
                { }
                try
                {
                  if (StaticFunctions.ExceptionDeepSearch(e, "DUPLICATECATALOGUENUMBER"))
                  {
                    if (o is Product)
                    {
                      Product p = (Product)o;
                      if (string.IsNullOrEmpty(pIdent)) pIdent = string.Empty; else pIdent += ", ";
                      pIdent = pIdent + "CatNum='" + p.CatalogueNumber + "'";
                      try
                      {
                        Product duplProduct = _BusinessCore.GetProduct(p.CatalogueNumber);
                        pIdent = pIdent + ", Duplicate UID: '" + duplProduct.UniqueID + "'";
                      }
                      catch (EdbItmNotExists)
                      { }
                    }
                  }
                  else if (StaticFunctions.ExceptionDeepSearch(e, "EACCOUNTALREADYEXISTS"))
                  {
                    if (o is Account)
                    {
                      Account acc = (Account)o;
                      if (string.IsNullOrEmpty(pIdent)) pIdent = string.Empty; else pIdent += ", ";
                      pIdent = pIdent + "Login='" + acc.Username + "'";
                      try
                      {
                        Account duplAccount = _BusinessCore.GetAccount(acc.Username);
                        pIdent = pIdent + ", Duplicate UID: '" + duplAccount.UniqueID + "'";
                      }
                      catch
                      { }
                    }
                  }
                  else if (StaticFunctions.ExceptionDeepSearch(e, "DUPLICATEPRICE", false, false, false, false, true, true))
                  {
                    if (e.Data.Contains("PriceListUID"))
                    {
                      string priceListUID = e.Data["PriceListUID"] as string;
                      pIdent = pIdent + ", PriceListUID: " + priceListUID;
                    }
                    if (e.Data.Contains("CurrencyUID"))
                    {
                      string UID = e.Data["CurrencyUID"] as string;
                      pIdent = pIdent + ", CurrencyUID: " + UID;
                    }
                    if (e.Data.Contains("MinAmount"))
                    {
                      string minAmount = e.Data["MinAmount"].ToString();
                      pIdent = pIdent + ", MinAmount: " + minAmount;
                    }
                  }
                  else if (StaticFunctions.ExceptionDeepSearch(e, "ORDERMISSINGEXCEPTION", true, false, false, false, true, true))
                  {
                    Exception e2 = e;
                    string orderUID = string.Empty;
                    while (!(e2 is OrderMissingException) && e2.InnerException != null)
                    {
                      if (e2.Data.Contains("Order.uid")) orderUID = e2.Data["Order.uid"] as string;
                      e2 = e2.InnerException;
                    }
                    if (!string.IsNullOrEmpty(orderUID))
                    {
                      pIdent = pIdent + ", OrderUID: " + orderUID;
                      MissingOrderUIDs.Add(orderUID);
                    }
                  }
                }
                catch
                { }
                if (!ignoreError) WriteImportError(e, externalid, this.ActionName, pIdent);
              }
              if (info != null)
              {
                info.releaseNode();
              }
              // The failure is counted by the intended action: insert, update or delete. An
              // ssIgnore action counts nothing.
              if (!ignoreError) IncFailedCounter(recordCounts, recordAction);
            }
            // Pending change objects are written at indexes 0, 100, 200 and so on. The item is
            // then dropped from the reader's memory.
            if (i % 100 == 0)
            {
            	_BusinessCore.WriteChangeObjects();
            }
            dataReader.ClearItemFromMemory(i);
          }
          // Progress fires every 100th item, on the last item (i at c - 1), or when 500 ms have
          // passed since the last report. A cancel returns at once, skipping the deferred deletes,
          // pass two and the retries.
          if (OnComparing != null && (i % 100 == 0 || i >= c - 1 || LastPositionUpdatedTime.AddMilliseconds(500) < DateTime.Now))
          {
            OnComparing(position, i + 1, externalid, currentCounter, out Cancel);
            LastPositionUpdatedTime = DateTime.Now;
          }
          if (Cancel)
            return EnumFinishState.CANCELLED;
        }
        finally
        {
          _BusinessCore.FinishTracer();
        }
        _BusinessCore.FlushTracer();
      }
      // Deferred deletes of records flagged Deleted run only for entries that still have a node
      // and an object. Each slot is released and set to null afterwards, and failures count as
      // failed deletes and mark the run WITHERRORS.
      if (deleteList != null && deleteList.Count > 0)
      {
        for (int i = 0; i < deleteList.Count; i++)
        {
          BaseObjectDataInfo delInfo = deleteList[i];
          if (delInfo != null && delInfo.Node != null && delInfo.ISObjectBase != null)
          {
            try
            {
              delInfo.ISObjectBase.SignedAsDeleted();
              delInfo.ISObjectBase.Save();
              if (recordCounts != null) recordCounts.IncDeletedCount();
            }
            catch (Exception ex)
            {
              state = EnumFinishState.WITHERRORS;
              string pIdent = delInfo.ISObjectBase.UniqueID;
              if (delInfo.ISObjectBase is Product) pIdent = (delInfo.ISObjectBase as Product).CatalogueNumber;
              WriteImportError(ex, delInfo.ExternalID, this.ActionName, pIdent);
              if (recordCounts != null) recordCounts.IncFailedDeleteCount();
            }
            finally
            {
              delInfo.releaseNode();
              deleteList[i] = null;
            }
          }
          // Cancel set during this loop and the next one is acted on only at the check after
          // OnInitAdd, and OnInitAdd overwrites it when it has a handler.
          if (OnComparing != null && i > 0 && i % 100 == 0) OnComparing(position, i + 1, string.Empty, currentCounter, out Cancel);
        }
        if (OnComparing != null) OnComparing(position, position, string.Empty, currentCounter, out Cancel);
      }
      // Deferred ALL-mode deletions collected under paging. They are flagged and saved here, and
      // failures are written with the catalogue number as the identity for products.
      if (deleteLaterList != null && deleteLaterList.Count > 0)
      {
        for (int i = 0; i < deleteLaterList.Count; i++)
        {
          ISObjectBase deleteObject = deleteLaterList[i];
          if (deleteObject != null)
          {
            try
            {
              deleteObject.SignedAsDeleted();
              deleteObject.Save();
              if (recordCounts != null) recordCounts.IncDeletedCount();
            }
            catch (Exception ex)
            {
              state = EnumFinishState.WITHERRORS;
              string pIdent = deleteObject.UniqueID;
              if (deleteObject is Product) pIdent = (deleteObject as Product).CatalogueNumber;
              WriteImportError(ex, deleteObject.UniqueID, this.ActionName, pIdent);
              if (recordCounts != null) recordCounts.IncFailedDeleteCount();
            }
          }
          if (OnComparing != null && i > 0 && i % 100 == 0)
            OnComparing(position, i + 1, string.Empty, currentCounter, out Cancel);
        }
        if (OnComparing != null)
          OnComparing(position, position, string.Empty, currentCounter, out Cancel);
      }
      // Pass one's remaining change objects are written before any object is created in pass two.
      _BusinessCore.WriteChangeObjects();
      if (OnFinishCompare != null)
        OnFinishCompare(successUpdated);
      ISObjectBase objectbase = null;
      if (OnInitAdd != null)
        OnInitAdd(newcount, out Cancel);
      if (Cancel)
        return EnumFinishState.CANCELLED;
      // c now holds the number of identity entries, so the last-item test in pass two's throttle
      // uses that count.
      int counter = 0;
      c = (dataReader as IImportItems).BaseObjectInfos.Count;
      foreach (BaseObjectInfo _info in (dataReader as IImportItems).BaseObjectInfos)
      {
        _BusinessCore.WriteTracer("ImportData", ActionName, _info.ExternalID);
        // Only records that pass one neither matched nor retired still hold a node, and each of
        // them counts as new.
        if (_info.Node != null)
        {
          recordCounts.IncNewCount();
          _BusinessCore.WriteTracer("InsertData", ActionName, _info.ExternalID);
          DebugLog(@"- adding record: " + _info.ExternalID);
          string externalid = _info.ExternalID;
          position++;
          try
          {
            try
            {
              // Bind modes do not create objects. A record with no children, or with one child
              // that has no children, is counted unchanged. Otherwise the object is fetched by
              // external ID; a product may be swapped for a merged one, and it is loaded only if
              // it is not a pending insert.
              if (_Mode == EnumImportMode.BIND || _Mode == EnumImportMode.BIND_CHANGES)
              {
                bool isUnchanged = false;
                if (_info.Node.ChildNodes.Count == 0 ||
                	(_info.Node.ChildNodes.Count == 1 && _info.Node.ChildNodes[0].ChildNodes.Count == 0))
                {
                	DebugLog(@"  count bind record is empty" + _info.ExternalID);
                  isUnchanged = true;
                } else {
                  objectbase = _BusinessCore.GetISObjectByExternalID(isobjecttype, _info.ExternalID);
                  if (isProductImport)
                    if (objectbase.GetTotalSaveState() == EnumSaveState.ssInsert)
                      OnAddingNewProduct(_info.ExternalID, IDMainStoreroom, ref objectbase);
                  if (!(objectbase.GetTotalSaveState() == EnumSaveState.ssInsert))
                  {
                    objectbase.PrepareForUpdate();
                    // The extra true argument is used only for bind records, and the load counts
                    // toward IncAddedCount.
                    objectbase.LoadFromXml((XmlElement)_info.Node, true, this.ExchConfig.RootItem);
                    recordCounts.IncAddedCount();
                    if (CreatePictureList && AddToPictureListEnabled) InsertPictureInfo(objectbase);
                  }
                  else
                  {
                    isUnchanged = true;
                  }
                }
                if (isUnchanged)
                {
                  if (isFirstImport) recordCounts.IncUnchangedCount();
                  else currentCounter.IncUnchangedCount();
                }
              }
              else
              {
                // Other modes create the object from the external ID. A product may be swapped for
                // the existing product that absorbed this UniqueID from the main storeroom in an
                // earlier run.
                objectbase = _BusinessCore.CreateISObjectByExternalID(isobjecttype, _info.ExternalID);
                if (isProductImport)
                {
                  OnAddingNewProduct(_info.ExternalID, IDMainStoreroom, ref objectbase);
                }
                // Inserts are blocked, so a record that would create an object is counted ignored
                // new. A redirected product is no longer in the insert state and still loads.
                if (InsertDisabled && objectbase.GetTotalSaveState() == EnumSaveState.ssInsert)
                {
                  DebugLog("  adding disabled, ignoring record " + _info.ExternalID);
                  recordCounts.IncIgnoredNewCount();
                }
                else
                {
                  DebugLog("  loading new record " + _info.ExternalID);
                  objectbase.PrefillValues();
                  StaticFuncs.SetInitProps(_BusinessCore, _ConfigName, objectbase);
                  objectbase.LoadFromXml((XmlElement)_info.Node, this.ExchConfig.RootItem);
                  recordCounts.IncAddedCount();
                  if (CreatePictureList && AddToPictureListEnabled) InsertPictureInfo(objectbase);
                }
              }
              // Reached for ignored and unchanged records too, so successAdded counts every record
              // handled without error in this pass.
              successAdded++;
            }
            catch (Exception e)
            {
              // Pass-two errors are not written as error rows here. The object is queued and only
              // reported if saving it again also fails.
              DebugLog("ERROR loading and saving record " + _info.ExternalID + ": ", e);
              bool ignoreError = false;
              bool isDuplicateCatalogueNumber = false;
              // With the storeroom option on for products, a duplicate catalogue number may be
              // merged into the existing product, and a successful merge counts as an update
              // instead of an error.
              if (AllowDuplicateCatalogueNumberFromDifferentStorerooms && isProductImport)
              {
                isDuplicateCatalogueNumber = StaticFunctions.ExceptionDeepSearch(e, "DUPLICATECATALOGUENUMBER");
                if (isDuplicateCatalogueNumber)
                {
                  ignoreError = DoOnDuplicateCatalogueNumber(objectbase as Product, recordCounts);
                }
              }
              else if (objectbase is Discount && this.ActionName == "ACTIONDISCOUNT" && StaticFunctions.ExceptionDeepSearch(e, "DuplicatedStrExternalID"))
              {
              	DebugLog(@"..loading existing Discount " + externalid + " to remove");
              	Discount existingDiscount = _BusinessCore.GetISObjectByExternalID(typeof(Discount), externalid, false) as Discount;
              	if (existingDiscount != null)
              	{
	                existingDiscount.SignedAsDeleted();
	                existingDiscount.Save();
	                DebugLog(@"..existing Discount " + externalid + " deleted");
              	}
              }
              if (!ignoreError)
              {
                if (isDuplicateCatalogueNumber && objectbase is Product)
                {
                  if (duplicateProductsResolver == null) duplicateProductsResolver = new CircularProductsUpdateResolver();
                  duplicateProductsResolver.Add((Product)objectbase);
                }
                if (objectbase != null)
                {
                  problematicobjects.Add(objectbase);
                }
              }
              else
                successUpdated++;
            }
            // Change objects are written every 50 added records, and progress is reported every 50
            // records, on the last record, or after 500 ms.
            counter++;
            if (counter % 50 == 0) _BusinessCore.WriteChangeObjects();
            if (OnAdding != null && (counter % 50 == 0 || counter == c || LastPositionUpdatedTime.AddMilliseconds(500) < DateTime.Now))
            {
              OnAdding(position, counter + 1, _info.ExternalID, currentCounter, out Cancel);
              LastPositionUpdatedTime = DateTime.Now;
            }
            if (Cancel)
              return EnumFinishState.CANCELLED;
          }
          finally
          {
            _BusinessCore.FinishTracer();
          }
        }
        // The tracer is finished for every identity, including those skipped because their node
        // was already gone. A node still attached to its parent is released.
        _BusinessCore.FinishTracer();
        _BusinessCore.FlushTracer();
        if (_info != null && _info.Node != null && _info.Node.ParentNode != null)
        {
          _info.releaseNode();
        }
      }
      if (OnAdding != null)
      {
        OnAdding(position, position, string.Empty, currentCounter, out Cancel);
      }
      // Circular catalogue-number conflicts are resolved before the queued objects are saved
      // again, and finalized after.
      if (duplicateProductsResolver != null) duplicateProductsResolver.ResolveCircularReferences();
      int problematicUpdated = 0;
      for (int i = 0; i < problematicobjects.Count; i++)
      {
        // The save state is read before Save runs, so the counters reflect the action the object
        // was meant to perform.
        EnumSaveState recordAction = problematicobjects[i].GetTotalSaveState();
        try
        {
          problematicobjects[i].Save();
          switch (recordAction)
          {
            case EnumSaveState.ssInsert:
              successAdded++;
              recordCounts.IncAddedCount();
              break;
            case EnumSaveState.ssUpdate:
              problematicUpdated++;
              // A retried update counts as edited when getIsObjectEditedNow sees it touched during
              // this run; otherwise it counts as unchanged on the global or child counter.
              if (getIsObjectEditedNow(problematicobjects[i], importStart)) recordCounts.IncEditedCount();
              else if (isFirstImport) recordCounts.IncUnchangedCount();
              else currentCounter.IncUnchangedCount();
              break;
            case EnumSaveState.ssDelete:
              recordCounts.IncDeletedCount();
              problematicUpdated++;
              break;
          }
        }
        catch (Exception e)
        {
          DebugLog("Error while saving problematic object: ", e);
          state = EnumFinishState.WITHERRORS;
          ISObjectBase isobjectBase = problematicobjects[i] as ISObjectBase;
          string identity = string.Empty;
          try
          {
            if (isobjectBase != null)
              identity = isobjectBase.ProtocolIdentity;
            // For catalogue-number errors, "cn=" plus the number is appended unless the identity
            // already starts with cn=. For example, identity X and number A1 give "X, cn=A1",
            // followed by the UID of the product already holding A1 when it can be found.
            if (isobjectBase is Product && StaticFunctions.ExceptionDeepSearch(e, "DUPLICATECATALOGUENUMBER"))
            {
              Product p = (Product)isobjectBase;
              if (!isobjectBase.ProtocolIdentity.ToLower().StartsWith("cn="))
              {
                if (string.IsNullOrEmpty(identity)) identity = string.Empty; else identity += ", ";
                identity += "cn=" + (isobjectBase as Product).CatalogueNumber;
              }
              try
              {
                Product duplProduct = _BusinessCore.GetProduct(p.CatalogueNumber);
                identity = identity + ", Duplicate UID: '" + duplProduct.UniqueID + "'";
              }
              catch (EdbItmNotExists)
              { }
            }
            // For an empty catalogue number, the EAN is used when present, otherwise the product
            // name, so the error row still identifies the product.
            if (isobjectBase is Product && StaticFunctions.ExceptionDeepSearch(e, "EMPTYCATALOGUENUMBER"))
            {
              if (string.IsNullOrEmpty(identity)) identity = string.Empty; else identity += ", ";
              string ean = (isobjectBase as Product).EAN;
              if (!string.IsNullOrEmpty(ean)) identity += "EAN=" + ean;
              else
              {
                string name = (isobjectBase as Product).Name;
                if (!string.IsNullOrEmpty(name)) identity += "name=" + name;
              }
            }
          }
          catch
          { }
          // The error row uses the UniqueID for ISObjectBase objects and the primary key for
          // anything else.
          if (isobjectBase != null) WriteImportError(e, isobjectBase.UniqueID, this.ActionName, identity);
          else WriteImportError(e, problematicobjects[i].PrimaryKey.ToString(), this.ActionName, identity);
          IncFailedCounter(recordCounts, recordAction);
        }
      }
      if (duplicateProductsResolver != null) duplicateProductsResolver.FinalizeCircularReferences();
      if (OnComparing != null)
      {
        OnComparing(position, position, string.Empty, currentCounter, out Cancel);
      }
      _BusinessCore.WriteChangeObjects();
      _BusinessCore.ClearCollectionStore();
      // After the first completed product run, later runs on this instance may redirect new
      // products through the duplicate table.
      if (isProductImport)
      {
        if (IsFirstProductImport)
          IsFirstProductImport = false;
      }
      // A second OnFinishCompare is raised only when the retry phase updated or deleted something,
      // and it carries the combined count.
      if (problematicUpdated > 0 && OnFinishCompare != null) OnFinishCompare(successUpdated + problematicUpdated);
      if (OnFinishAdd != null) OnFinishAdd(successAdded);
      // A run that met no recorded error ends as SUCCESS. The child counter is then detached so
      // the shared counter no longer points at it.
      if (state == EnumFinishState.UNDEFINED) state = EnumFinishState.SUCCESS;
      if (OnFinishAction != null) OnFinishAction((int)state);
      recordCounts.ChildCounter = null;
      return state;
    }

    /// <summary>
    /// Async counterpart of ImportData with the same passes and counters. Differences: the count
    /// and nodes are awaited; in server mode change objects are written on a cloned core in the
    /// background; throttling is tighter; records flagged Deleted are skipped in pass two; and only
    /// stored products go to the resolver.
    /// </summary>
    private async Task<EnumFinishState> ImportDataAsync(IObjectReader dataReader, RecordCounts recordCounts)
    {
      EnumFinishState state = EnumFinishState.UNDEFINED;
      BaseObjectInfo info = null;
      bool Cancel = false;
      int position = 0;
      Hashtable identities = (dataReader as IImportItems).IDs;
      if (this._BusinessCore.Cache.Enabled)
      {
        this._BusinessCore.Cache = new Misc.Cache.CacheManager("CacheEmpty", "CacheEmpty");
        this._BusinessCore.Cache.Enabled = false;
      }
      // The count is awaited once and reused for the events, the loop bound and the last-item
      // test.
      int dataReaderCount = await dataReader.GetCountAsync();
      await DebugLogAsync(@"ImportDataAsync START: Action=" + ActionName + ", dataReader.count=" + dataReaderCount.ToString() + ", identities.Count=" + identities.Count.ToString());
      if (dataReader.Collection != null) await DebugLogAsync("  UsedQuery: " + dataReader.Collection.UsedQuery);
      if (OnInitActionCount != null)
        OnInitActionCount(dataReaderCount + identities.Count);
      if (OnInitCompare != null)
        OnInitCompare(dataReaderCount, out Cancel);
      if (Cancel)
        return EnumFinishState.CANCELLED;
      DateTime importStart = DateTime.Now;
      RecordCounts currentCounter;
      if (recordCounts == null)
      {
        recordCounts = new RecordCounts();
        currentCounter = recordCounts;
      }
      else
      {
        recordCounts.ChildCounter = new RecordCounts();
        currentCounter = recordCounts.ChildCounter;
      }
      recordCounts.ResetCurrent();
      int newcount = identities.Count;
      int c = dataReaderCount;
      bool isFirstImport = false;
      if (recordCounts.TotalCountInFile == 0)
      {
        recordCounts.TotalCountInFile = identities.Count;
        recordCounts.OriginalCountInDB = c;
        isFirstImport = true;
      }
      bool isPaging = false;
      if (dataReader is AllItemsReader)
      {
        isPaging = (dataReader as AllItemsReader).PagingEnabled;
      }
      int successUpdated = 0;
      int successAdded = 0;
      DateTime LastPositionUpdatedTime = DateTime.Now;
      List<BaseObjectDataInfo> deleteList = null;
      List<ISObjectBase> deleteLaterList = null;
      if (isPaging)
      {
        deleteList = new List<BaseObjectDataInfo>();
        deleteLaterList = new List<ISObjectBase>();
      }
      List<BaseBusinessObject> problematicobjects = new List<BaseBusinessObject>();
      string cntQuery = string.Empty;
      if (dataReader is AllItemsReader)
      {
        AllItemsReader aiReader = dataReader as AllItemsReader;
        cntQuery = aiReader.Collection.UsedQuery;
      }
      bool isProductImport = ((int)InShopObjectType.IS_Product == isobjecttype.IDISObjectType);
      int IDMainStoreroom = 0;
      Storeroom mainStoreroom = null;
      if (isProductImport) mainStoreroom = this._BusinessCore.GetMainStoreroom();
      if (mainStoreroom != null) IDMainStoreroom = mainStoreroom.IDStoreroom;
      // The clone is used only for background change writes, and its DBEngineMod is disposed in
      // the finally block below.
      BusinessCore writeChangeCore = _BusinessCore.Clone();
      // Starts as a finished task, so the first wait before a background write returns
      // immediately.
      System.Threading.Tasks.Task writeChangeTask = System.Threading.Tasks.Task.CompletedTask;
      try
      {
        CircularProductsUpdateResolver duplicateProductsResolver = null;
        // Unlike the sync loop, the bound is the awaited count rather than dataReader.Count.
        for (int i = 0; i < dataReaderCount; i++)
        {
          _BusinessCore.WriteTracer("ImportData", ActionName, i.ToString());
          bool ignoredRecord = false;
          bool loadFromXmlDisabled = false;
          position++;
          try
          {
            BaseBusinessObject o = await dataReader.GetObjectAsync(i);
            if (o == null)
            {
              string lastUsedQuery = string.Empty;
              if (dataReader is AllItemsReader)
              {
                AllItemsReader aiReader = dataReader as AllItemsReader;
                lastUsedQuery = aiReader.Collection.UsedQuery;
              }
              int deleteListCount = -1;
              if (deleteList != null) deleteListCount = deleteList.Count;
              // Same abort as in the sync loop: the try has only a finally, so a null object ends
              // the import.
              throw new NullReferenceException("Objekt vraceny DataReaderem je NULL. isPaging=" + isPaging.ToString() +
                ", Count=" + dataReader.Count.ToString() + ", Index=" + i.ToString() + ", Deleted count=" + recordCounts.DeletedCount.ToString() +
                ", DeleteList.Count=" + deleteListCount.ToString() + "\n  - CountQuery: " + cntQuery + "\n\n  - Last used query: " + lastUsedQuery + "\n");
            }
            EnumSaveState recordAction = EnumSaveState.ssIgnore;
            bool recordWasAlreadyEdited = false;
            o.PrepareForUpdate();
            if (o is ISObjectBase) StaticFuncs.SetInitProps(_BusinessCore, _ConfigName, o as ISObjectBase);
            string externalid = this.getExternalID(o);
            string lExternalID = externalid.ToLower();
            await DebugLogAsync(@"- importing object uid=" + externalid);
            bool isInsert = o.IsInserted;
            BaseObjectInfo currentIdentityInXML = null;
            if (identities.ContainsKey(lExternalID))
              currentIdentityInXML = identities[lExternalID] as BaseObjectInfo;
            if (AllowDuplicateCatalogueNumberFromDifferentStorerooms && isProductImport)
              if (isInsert || (currentIdentityInXML != null))
              {
                BeforeImportProductResult beforeImportResult = DoBeforeImportProduct(o as Product, currentIdentityInXML, mainStoreroom);
                if (beforeImportResult.IsChange)
                {
                  ignoredRecord = beforeImportResult.IgnoredRecord;
                  isInsert = beforeImportResult.IsInsert;
                  loadFromXmlDisabled = beforeImportResult.LoadFromXmlDisabled;
                  if (beforeImportResult.ReplaceByProduct != null) o = beforeImportResult.ReplaceByProduct;
                }
              }
            if (this.InsertDisabled && isInsert)
            {
              if (currentIdentityInXML != null)
              {
                position++;
                currentIdentityInXML.Node = null;
              }
              await DebugLogAsync("  adding disabled, ignoring");
              IncIgnoredNewCounter(recordCounts, currentCounter, isFirstImport, EnumSaveState.ssInsert, o);
              successUpdated++;
            }
            else
            {
              try
              {
                if (currentIdentityInXML != null)
                {
                  newcount--;
                  position++;
                  await DebugLogAsync("  externalid found in xml");
                  if (!o.IsInserted)
                  {
                    IncExistingCounter(recordCounts, currentCounter, isFirstImport);
                  }
                  recordWasAlreadyEdited = false;
                  if (isInsert)
                    recordAction = EnumSaveState.ssInsert;
                  else
                  {
                    recordAction = EnumSaveState.ssUpdate;
                    recordWasAlreadyEdited = getWasObjectAlreadyEdited(o);
                  }
                  info = currentIdentityInXML;
                  // The node is fetched once, asynchronously, and used for both the bind and the
                  // non-bind load below.
                  XmlNode xmlNode = await info.GetNodeAsync();
                  if (!OnlyInsert || o.IsInserted)
                  {
                    if (_Mode == EnumImportMode.BIND || _Mode == EnumImportMode.BIND_CHANGES)
                    {
                      if (o is ISObject)
                      {
                        if (!loadFromXmlDisabled) await (o as ISObject).LoadFromXmlAsync((XmlElement)xmlNode, this.ExchConfig.RootItem);
                        else await o.SaveAsync();
                        IncUpdateCounter(recordCounts, currentCounter, o, importStart, isFirstImport, recordWasAlreadyEdited, recordAction);
                      }
                      else
                      {
                        if (!o.IsInserted)
                        {
                          if (DisableChangeMark && o is ISObjectBase) (o as ISObjectBase).DisableChangeMark();
                          recordAction = EnumSaveState.ssUpdate;
                          if (!loadFromXmlDisabled) await (o as ISObjectBase).LoadFromXmlAsync((XmlElement)xmlNode, this.ExchConfig.RootItem);
                          else await o.SaveAsync();
                          if (CreatePictureList && AddToPictureListEnabled) InsertPictureInfo(o);
                          IncUpdateCounter(recordCounts, currentCounter, o, importStart, isFirstImport, recordWasAlreadyEdited, recordAction);
                        }
                        else
                        {
                          recordCounts.IncIgnoredNewCount();
                        }
                      }
                      info.releaseNode();
                      if (recordAction == EnumSaveState.ssInsert) successAdded++;
                      else successUpdated++;
                    }
                    else
                    {
                      if (o.IsInserted)
                      {
                        if (!ignoredRecord)
                        {
                          await DebugLogAsync("  adding new record: " + externalid);
                          o.PrefillValues();
                          recordAction = EnumSaveState.ssInsert;
                        }
                        else
                        {
                          await DebugLogAsync("  adding new record is ignored: " + externalid);
                          recordAction = EnumSaveState.ssIgnore;
                        }
                      }
                      else
                      {
                        await DebugLogAsync("  editing record: " + externalid);
                        recordAction = EnumSaveState.ssUpdate;
                        if (DisableChangeMark && o is ISObjectBase) (o as ISObjectBase).DisableChangeMark();
                      }
                      if (!(_Mode == EnumImportMode.BIND || _Mode == EnumImportMode.BIND_CHANGES))
                      {
                        bool canLoad = !ignoredRecord;
                        if (isPaging && this._Mode == EnumImportMode.CHANGES)
                        {
                          // Same Deleted-attribute check as the sync path, done on the node that
                          // was fetched asynchronously.
                          if (xmlNode.Attributes["Deleted"] != null)
                          {
                            bool isDeleting = StaticFunctions.BoolFromString(xmlNode.Attributes["Deleted"].Value);
                            if (isDeleting && o is ISObjectBase)
                            {
                              canLoad = false;
                              lock (deleteList)
                              {
                                deleteList.Add(new BaseObjectDataInfo(info, o as ISObjectBase));
                              }
                              info.releaseNode();
                            }
                          }
                        }
                        if (canLoad)
                        {
                          if (!loadFromXmlDisabled)
                          {
                            await DebugLogAsync("  calling LoadFromXml");
                            await o.LoadFromXmlAsync((XmlElement)xmlNode, this.ExchConfig.RootItem);
                            await DebugLogAsync("  SUCCESS LoadFromXml");
                          }
                          else await o.SaveAsync();
                          if (CreatePictureList && AddToPictureListEnabled) InsertPictureInfo(o);
                        }
                      }
                      info.releaseNode();
                      if (recordAction == EnumSaveState.ssInsert) successAdded++;
                      else if (!ignoredRecord) successUpdated++;
                      if (!ignoredRecord)
                        IncUpdateCounter(recordCounts, currentCounter, o, importStart, isFirstImport, recordWasAlreadyEdited, recordAction);
                      else
                      {
                        recordCounts.IncIgnoredNewCount();
                      }
                    }
                  }
                  else
                  {
                    recordCounts.IncIgnoredEditingCount();
                    await DebugLogAsync("  editing disabled, record ignored: " + externalid);
                    info = (BaseObjectInfo)identities[lExternalID];
                    info.releaseNode();
                  }
                }
                else
                {
                  recordAction = EnumSaveState.ssDelete;
                  bool deleted = false;
                  bool deleteLater = false;
                  // Unmatched-object handling mirrors the sync path: clear collections, connector
                  // veto, ALL-mode deletion with protection rules, and deferral under paging.
                  if (this.DeleteDisabled && ClearCollections)
                  {
                    if (o.ClearCollections(ExchConfig.RootItem)) recordCounts.IncClearedCount();
                  }
                  else if ((!this.OnlyInsert) && (!this.DeleteDisabled))
                  {
                    bool canDelete = true;
                    if (_UserData != null && _UserData.DataConnector != null)
                      canDelete = _UserData.DataConnector.GetCanDeleteItem(o, this._ConfigName, this.ExchConfig.RootItem, (int)_Mode);
                    if (canDelete)
                    {
                      if (_Mode == EnumImportMode.ALL)
                      {
                        bool isBuilt = false;
                        if (o is ISObjectBase) isBuilt = (o as ISObjectBase).ISObject.BuiltIn;
                        if (o is ISObject) isBuilt = (o as ISObject).BuiltIn;
                        if (!isBuilt)
                        {
                          canDelete = true;
                          ISObject isObject = null;
                          if (o is ISObjectBase)
                          {
                            isObject = (o as ISObjectBase).ISObject;
                          }
                          else if (o is ISObject)
                          {
                            isObject = o as ISObject;
                          }
                          if (isObject != null)
                          {
                            switch (isObject.OriginalProtectionLevel)
                            {
                              case ISObject.EnumProtectionLevel.xPRIVATE:
                              case ISObject.EnumProtectionLevel.PRIVATE:
                              case ISObject.EnumProtectionLevel.LINK:
                                if (!this._BusinessCore.IsMasterExchangeMode(BusinessCore.EnumMasterMode.ImportDeleteUsers))
                                {
                                  canDelete = false;
                                  deleteLater = false;
                                }
                                break;
                              case ISObject.EnumProtectionLevel.UNIQUE:
                              case ISObject.EnumProtectionLevel.SYSTEM:
                              case ISObject.EnumProtectionLevel.BUILTIN:
                                canDelete = false;
                                deleteLater = false;
                                break;
                            }
                          }
                          if (canDelete & isPaging)
                            if (o is ISObjectBase)
                            {
                              canDelete = false;
                              deleteLater = true;
                              lock (deleteLaterList)
                              {
                                deleteLaterList.Add(o as ISObjectBase);
                              }
                            }
                          if (canDelete)
                          {
                            o.SignedAsDeleted();
                            await o.SaveAsync();
                            deleted = true;
                          }
                        }
                        successUpdated++;
                      }
                    }
                  }
                  if (deleted)
                    recordCounts.IncDeletedCount();
                  else if (!deleteLater)
                    recordCounts.IncIgnoredDeletingCount();
                }
              }
              catch (Exception e)
              {
                // Same error triage as the sync path, except that a breakOnError reader error is
                // checked only after the named conflict cases.
                bool ignoreError = false;
                await DebugLogAsync("ERROR saving record " + externalid + ": ", e);
                if (StaticFunctions.ExceptionDeepSearch(e, "EDELETELASTDEPARTMENT"))
                {
                  lock (problematicobjects)
                  {
                    problematicobjects.Add(o);
                  }
                }
                else if (StaticFunctions.ExceptionDeepSearch(e, "EDELETELASTCATEGORIZATION"))
                {
                  lock (problematicobjects)
                  {
                    problematicobjects.Add(o);
                  }
                }
                else if (o is Discount && this.ActionName == "ACTIONDISCOUNT" && StaticFunctions.ExceptionDeepSearch(e, "DuplicatedStrExternalID"))
                {
                	await DebugLogAsync(@"..loading existing Discount " + externalid + " to remove");
                	Discount existingDiscount = _BusinessCore.GetISObjectByExternalID(typeof(Discount), externalid, false) as Discount;
                	if (existingDiscount != null)
                	{
		                existingDiscount.SignedAsDeleted();
		                existingDiscount.Save();
		                await DebugLogAsync(@"..existing Discount " + externalid + " deleted");
                	}
                  lock (problematicobjects)
                  {
                    problematicobjects.Add(o);
                  }
                }
                else if (StaticFunctions.ExceptionDeepSearch(e, "DUPLICATECATALOGUENUMBER"))
                {
                  if (o is Product)
                  {
                    Product p = (Product)o;
                    try
                    {
                      Product draftProduct = this._BusinessCore.GetDraftProduct(p.CatalogueNumber);
                      if (draftProduct != null && draftProduct.ISObject.IsDraft && !draftProduct.HasOriginalObject())
                      {
                        draftProduct.SignedAsDeleted();
                        await draftProduct.SaveAsync();
                      }
                      else if (this.AllowDuplicateCatalogueNumberFromDifferentStorerooms)
                      {
                        ignoreError = await DoOnDuplicateCatalogueNumberAsync(p, recordCounts);
                      }
                      // Unlike the sync path, only stored products join the resolver; new products
                      // are just queued for saving again.
                      if (!ignoreError && !p.IsInserted)
                      {
                        if (duplicateProductsResolver == null) duplicateProductsResolver = new CircularProductsUpdateResolver();
                        duplicateProductsResolver.Add(p);
                      }
                    }
                    catch (EdbItmNotExists)
                    { }
                  }
                  if (!ignoreError)
                  {
                    lock (problematicobjects)
                    {
                      problematicobjects.Add(o);
                    }
                  }
                }
                else if (e is EXmlInshopDocumentReader && (e as EXmlInshopDocumentReader).breakOnError)
                {
                  throw;
                }
                else
                {
                  state = EnumFinishState.WITHERRORS;
                  string pIdent = string.Empty;
                  try
                  {
                    pIdent = o is ISObjectBase ? (o as ISObjectBase).ProtocolIdentity : externalid;
                    if ((o is Order) && !string.IsNullOrEmpty((o as Order).DocumentNumber))
                    {
                      pIdent = pIdent + ", DocNum='" + (o as Order).DocumentNumber + "'";
                    }
                  }
                  catch
                  { }
                  try
                  {
                    if (StaticFunctions.ExceptionDeepSearch(e, "DUPLICATECATALOGUENUMBER"))
                    {
                      if (o is Product)
                      {
                        Product p = (Product)o;
                        if (string.IsNullOrEmpty(pIdent)) pIdent = string.Empty; else pIdent += ", ";
                        pIdent = pIdent + "CatNum='" + p.CatalogueNumber + "'";
                        try
                        {
                          Product duplProduct = _BusinessCore.GetProduct(p.CatalogueNumber);
                          pIdent = pIdent + ", Duplicate UID: '" + duplProduct.UniqueID + "'";
                        }
                        catch (EdbItmNotExists)
                        { }
                      }
                    }
                    else if (StaticFunctions.ExceptionDeepSearch(e, "EACCOUNTALREADYEXISTS"))
                    {
                      if (o is Account)
                      {
                        Account acc = (Account)o;
                        if (string.IsNullOrEmpty(pIdent)) pIdent = string.Empty; else pIdent += ", ";
                        pIdent = pIdent + "Login='" + acc.Username + "'";
                        try
                        {
                          Account duplAccount = _BusinessCore.GetAccount(acc.Username);
                          pIdent = pIdent + ", Duplicate UID: '" + duplAccount.UniqueID + "'";
                        }
                        catch
                        { }
                      }
                    }
                    else if (StaticFunctions.ExceptionDeepSearch(e, "DUPLICATEPRICE", false, false, false, false, true, true))
                    {
                      if (e.Data.Contains("PriceListUID"))
                      {
                        string priceListUID = e.Data["PriceListUID"] as string;
                        pIdent = pIdent + ", PriceListUID: " + priceListUID;
                      }
                      if (e.Data.Contains("CurrencyUID"))
                      {
                        string UID = e.Data["CurrencyUID"] as string;
                        pIdent = pIdent + ", CurrencyUID: " + UID;
                      }
                      if (e.Data.Contains("MinAmount"))
                      {
                        string minAmount = e.Data["MinAmount"].ToString();
                        pIdent = pIdent + ", MinAmount: " + minAmount;
                      }
                    }
                    else if (StaticFunctions.ExceptionDeepSearch(e, "ORDERMISSINGEXCEPTION", true, false, false, false, true, true))
                    {
                      Exception e2 = e;
                      string orderUID = string.Empty;
                      while (!(e2 is OrderMissingException) && e2.InnerException != null)
                      {
                        if (e2.Data.Contains("Order.uid")) orderUID = e2.Data["Order.uid"] as string;
                        e2 = e2.InnerException;
                      }
                      if (!string.IsNullOrEmpty(orderUID))
                      {
                        pIdent = pIdent + ", OrderUID: " + orderUID;
                        MissingOrderUIDs.Add(orderUID);
                      }
                    }
                  }
                  catch
                  { }
                  if (!ignoreError) await WriteImportErrorAsync(e, externalid, this.ActionName, pIdent);
                }
                if (info != null)
                {
                  info.releaseNode();
                }
                if (!ignoreError) IncFailedCounter(recordCounts, recordAction);
              }
              if (i % 100 == 0)
              {
              	// In server mode, at most one background write is in flight. The previous one is
              	// awaited, a fault is rethrown, the core gets a fresh change list, and the old
              	// list is written on the clone while the import continues.
              	if (_BusinessCore.ServerMode)
              	{
	                var changedObjects = _BusinessCore.ChangeObjects;
	                // WhenAny over a single task waits without throwing. The fault is then
	                // rethrown as the task's AggregateException.
	                await System.Threading.Tasks.Task.WhenAny(new[]{writeChangeTask});
	                if (writeChangeTask.IsFaulted)
	                {
	                	throw writeChangeTask.Exception;
	                }
	                // The fresh list is assigned before the write starts, so objects changed from
	                // here on go to the new list while the background task owns the old one.
	                _BusinessCore.ChangeObjects = new System.Collections.Generic.List<BusinessCore.ChangeObjectInfo>();
	                writeChangeTask = BusinessCore.WriteChangeObjectsAsync(writeChangeCore, changedObjects);
              	}
              	else await _BusinessCore.WriteChangeObjectsAsync();
              }
              dataReader.ClearItemFromMemory(i);
            }
            // Pass one reports every 50th item, on the last item, or after 250 ms. An async
            // handler's result overwrites any Cancel set by the sync handler.
            if (i % 50 == 0 || i >= c - 1 || LastPositionUpdatedTime.AddMilliseconds(250) < DateTime.Now)
            {
              if (OnComparing != null) OnComparing(position, i + 1, externalid, currentCounter, out Cancel);
              if (OnComparingAsync != null) Cancel = await OnComparingAsync(position, i + 1, externalid, currentCounter);
              LastPositionUpdatedTime = DateTime.Now;
            }
            if (Cancel)
              return EnumFinishState.CANCELLED;
          }
          finally
          {
            _BusinessCore.FinishTracer();
          }
          _BusinessCore.FlushTracer();
        }
        // Deferred deletes run for entries whose node is not yet released. Each entry is released
        // and its slot nulled in the finally block.
        if (deleteList != null && deleteList.Count > 0)
        {
          for (int i = 0; i < deleteList.Count; i++)
          {
            BaseObjectDataInfo delInfo = deleteList[i];
            if (delInfo != null && !delInfo.IsNodeReleased && delInfo.ISObjectBase != null)
            {
              try
              {
                delInfo.ISObjectBase.SignedAsDeleted();
                await delInfo.ISObjectBase.SaveAsync();
                if (recordCounts != null) recordCounts.IncDeletedCount();
              }
              catch (Exception ex)
              {
                state = EnumFinishState.WITHERRORS;
                string pIdent = delInfo.ISObjectBase.UniqueID;
                if (delInfo.ISObjectBase is Product) pIdent = (delInfo.ISObjectBase as Product).CatalogueNumber;
                await WriteImportErrorAsync(ex, delInfo.ExternalID, this.ActionName, pIdent);
                if (recordCounts != null) recordCounts.IncFailedDeleteCount();
              }
              finally
              {
                delInfo.releaseNode();
                deleteList[i] = null;
              }
            }
            if (OnComparing != null && i > 0 && i % 100 == 0) OnComparing(position, i + 1, string.Empty, currentCounter, out Cancel);
            if (OnComparingAsync != null && i > 0 && i % 100 == 0) Cancel = await OnComparingAsync(position, i + 1, string.Empty, currentCounter);
          }
          if (OnComparing != null) OnComparing(position, position, string.Empty, currentCounter, out Cancel);
          if (OnComparingAsync != null) Cancel = await OnComparingAsync(position, position, string.Empty, currentCounter);
        }
        if (deleteLaterList != null && deleteLaterList.Count > 0)
        {
          for (int i = 0; i < deleteLaterList.Count; i++)
          {
            ISObjectBase deleteObject = deleteLaterList[i];
            if (deleteObject != null)
            {
              try
              {
                deleteObject.SignedAsDeleted();
                await deleteObject.SaveAsync();
                if (recordCounts != null) recordCounts.IncDeletedCount();
              }
              catch (Exception ex)
              {
                state = EnumFinishState.WITHERRORS;
                string pIdent = deleteObject.UniqueID;
                if (deleteObject is Product) pIdent = (deleteObject as Product).CatalogueNumber;
                await WriteImportErrorAsync(ex, deleteObject.UniqueID, this.ActionName, pIdent);
                if (recordCounts != null) recordCounts.IncFailedDeleteCount();
              }
            }
            if (OnComparing != null && i > 0 && i % 100 == 0)
              OnComparing(position, i + 1, string.Empty, currentCounter, out Cancel);
            if (OnComparingAsync != null && i > 0 && i % 100 == 0)
              Cancel = await OnComparingAsync(position, i + 1, string.Empty, currentCounter);
          }
          if (OnComparing != null)
            OnComparing(position, position, string.Empty, currentCounter, out Cancel);
          if (OnComparingAsync != null)
            Cancel = await OnComparingAsync(position, position, string.Empty, currentCounter);
        }
        // The last background write is awaited and its fault rethrown, then the remaining change
        // objects are written on the main core before pass two.
        await System.Threading.Tasks.Task.WhenAny(new[]{writeChangeTask});
        if (writeChangeTask.IsFaulted)
        {
          throw writeChangeTask.Exception;
        }
        await _BusinessCore.WriteChangeObjectsAsync();
        if (OnFinishCompare != null)
          OnFinishCompare(successUpdated);
        if (OnFinishCompareAsync != null)
          await OnFinishCompareAsync(successUpdated);
        ISObjectBase objectbase = null;
        if (OnInitAdd != null)
          OnInitAdd(newcount, out Cancel);
        if (Cancel)
          return EnumFinishState.CANCELLED;
        int counter = 0;
        c = (dataReader as IImportItems).BaseObjectInfos.Count;
        foreach (BaseObjectInfo _info in (dataReader as IImportItems).BaseObjectInfos)
        {
          _BusinessCore.WriteTracer("ImportData", ActionName, _info.ExternalID);
          // Pass two handles identities whose node was not released during pass one.
          if (!_info.IsNodeReleased)
          {
            recordCounts.IncNewCount();
            _BusinessCore.WriteTracer("InsertData", ActionName, _info.ExternalID);
            await DebugLogAsync(@"- adding record: " + _info.ExternalID);
            string externalid = _info.ExternalID;
            position++;
            try
            {
              try
              {
                XmlNode xmlNode = await _info.GetNodeAsync();
                // A record whose Deleted attribute parses as true is not created. The continue
                // runs the finally below and moves to the next identity, skipping the counter, the
                // progress report and the release after the try.
                bool isDeleting = StaticFunctions.BoolFromString(StaticFunctions.GetAttributeValue(xmlNode, "Deleted"), false);
                if (isDeleting)
                {
                  continue;
                }
                if (_Mode == EnumImportMode.BIND || _Mode == EnumImportMode.BIND_CHANGES)
                {
                  bool isUnchanged = false;
                  // Same empty-record test as the sync bind path: no children, or one child
                  // without children, counts as unchanged.
                  if (xmlNode.ChildNodes.Count == 0 ||
                  	(xmlNode.ChildNodes.Count == 1 && xmlNode.ChildNodes[0].ChildNodes.Count == 0))
                  {
                  	await DebugLogAsync(@"  count bind record is empty" + _info.ExternalID);
                    isUnchanged = true;
                  } else {
                    objectbase = await _BusinessCore.GetISObjectByExternalIDAsync(isobjecttype, _info.ExternalID);
                    if (isProductImport)
                      if (objectbase.GetTotalSaveState() == EnumSaveState.ssInsert)
                        OnAddingNewProduct(_info.ExternalID, IDMainStoreroom, ref objectbase);
                    if (!(objectbase.GetTotalSaveState() == EnumSaveState.ssInsert))
                    {
                      objectbase.PrepareForUpdate();
                      await objectbase.LoadFromXmlAsync((XmlElement)xmlNode, true, this.ExchConfig.RootItem);
                      recordCounts.IncAddedCount();
                      if (CreatePictureList && AddToPictureListEnabled) InsertPictureInfo(objectbase);
                    }
                    else
                    {
                      isUnchanged = true;
                    }
                  }
                  if (isUnchanged)
                  {
                    if (isFirstImport) recordCounts.IncUnchangedCount();
                    else currentCounter.IncUnchangedCount();
                  }
                }
                else
                {
                  objectbase = _BusinessCore.CreateISObjectByExternalID(isobjecttype, _info.ExternalID);
                  if (isProductImport)
                  {
                    OnAddingNewProduct(_info.ExternalID, IDMainStoreroom, ref objectbase);
                  }
                  if (InsertDisabled && objectbase.GetTotalSaveState() == EnumSaveState.ssInsert)
                  {
                    await DebugLogAsync("  adding disabled, ignoring record " + _info.ExternalID);
                    recordCounts.IncIgnoredNewCount();
                  }
                  else
                  {
                    await DebugLogAsync("  loading new record " + _info.ExternalID);
                    objectbase.PrefillValues();
                    StaticFuncs.SetInitProps(_BusinessCore, _ConfigName, objectbase);
                    await objectbase.LoadFromXmlAsync((XmlElement)xmlNode, this.ExchConfig.RootItem);
                    recordCounts.IncAddedCount();
                    if (CreatePictureList && AddToPictureListEnabled) InsertPictureInfo(objectbase);
                  }
                }
                successAdded++;
              }
              catch (Exception e)
              {
                await DebugLogAsync("ERROR loading and saving record " + _info.ExternalID + ": ", e);
                bool ignoreError = false;
                bool isDuplicateCatalogueNumber = false;
                if (AllowDuplicateCatalogueNumberFromDifferentStorerooms && isProductImport)
                {
                  isDuplicateCatalogueNumber = StaticFunctions.ExceptionDeepSearch(e, "DUPLICATECATALOGUENUMBER");
                  if (isDuplicateCatalogueNumber)
                  {
                    ignoreError = DoOnDuplicateCatalogueNumber(objectbase as Product, recordCounts);
                  }
                }
                else if (objectbase is Discount && this.ActionName == "ACTIONDISCOUNT" && StaticFunctions.ExceptionDeepSearch(e, "DuplicatedStrExternalID"))
                {
                	await DebugLogAsync(@"..loading existing Discount " + externalid + " to remove");
                	Discount existingDiscount = _BusinessCore.GetISObjectByExternalID(typeof(Discount), externalid, false) as Discount;
                	if (existingDiscount != null)
                	{
	                  existingDiscount.SignedAsDeleted();
	                  existingDiscount.Save();
	                  await DebugLogAsync(@"..existing Discount " + externalid + " deleted");
                	}
                }
                if (!ignoreError)
                {
                  // Only stored products join the resolver. All failed objects, new or stored, are
                  // queued for saving again.
                  if (isDuplicateCatalogueNumber && objectbase is Product && !objectbase.IsInserted)
                  {
                    if (duplicateProductsResolver == null) duplicateProductsResolver = new CircularProductsUpdateResolver();
                    duplicateProductsResolver.Add((Product)objectbase);
                  }
                  if (objectbase != null)
                  {
                    lock (problematicobjects)
                    {
                      problematicobjects.Add(objectbase);
                    }
                  }
                }
                else
                  successUpdated++;
              }
              counter++;
              // Every 50 added records, the same single-in-flight background write used in pass
              // one is started in server mode.
              if (counter % 50 == 0)
              {
              	if (_BusinessCore.ServerMode)
              	{
	                var changedObjects = _BusinessCore.ChangeObjects;
	                await System.Threading.Tasks.Task.WhenAny(new[]{writeChangeTask});
	                if (writeChangeTask.IsFaulted)
	                {
	                	throw writeChangeTask.Exception;
	                }
	                _BusinessCore.ChangeObjects = new System.Collections.Generic.List<BusinessCore.ChangeObjectInfo>();
	                writeChangeTask = BusinessCore.WriteChangeObjectsAsync(writeChangeCore, changedObjects);
              	}
              	else await _BusinessCore.WriteChangeObjectsAsync();
              }
              if (OnAdding != null && (counter % 50 == 0 || counter == c || LastPositionUpdatedTime.AddMilliseconds(500) < DateTime.Now))
              {
                OnAdding(position, counter + 1, _info.ExternalID, currentCounter, out Cancel);
                LastPositionUpdatedTime = DateTime.Now;
              }
              // Because the sync branch may just have reset LastPositionUpdatedTime, the 500 ms
              // trigger reaches the async handler only when the sync one did not fire.
              if (OnAddingAsync != null && (counter % 50 == 0 || counter == c || LastPositionUpdatedTime.AddMilliseconds(500) < DateTime.Now))
              {
                Cancel = await OnAddingAsync(position, counter + 1, _info.ExternalID, currentCounter);
                LastPositionUpdatedTime = DateTime.Now;
              }
              if (Cancel)
                return EnumFinishState.CANCELLED;
            }
            finally
            {
              _BusinessCore.FinishTracer();
            }
          }
          _BusinessCore.FinishTracer();
          _BusinessCore.FlushTracer();
          if (_info != null && !_info.IsNodeReleased)
          {
            _info.releaseNode();
          }
        }
        if (OnAdding != null)
        {
          OnAdding(position, position, string.Empty, currentCounter, out Cancel);
        }
        if (OnAddingAsync != null)
        {
          Cancel = await OnAddingAsync(position, position, string.Empty, currentCounter);
        }
        // Retry phase identical to the sync one, except that saves and the resolver's final step
        // are awaited.
        if (duplicateProductsResolver != null) duplicateProductsResolver.ResolveCircularReferences();
        int problematicUpdated = 0;
        for (int i = 0; i < problematicobjects.Count; i++)
        {
          EnumSaveState recordAction = problematicobjects[i].GetTotalSaveState();
          try
          {
            await problematicobjects[i].SaveAsync();
            switch (recordAction)
            {
              case EnumSaveState.ssInsert:
                successAdded++;
                recordCounts.IncAddedCount();
                break;
              case EnumSaveState.ssUpdate:
                problematicUpdated++;
                if (getIsObjectEditedNow(problematicobjects[i], importStart)) recordCounts.IncEditedCount();
                else if (isFirstImport) recordCounts.IncUnchangedCount();
                else currentCounter.IncUnchangedCount();
                break;
              case EnumSaveState.ssDelete:
                recordCounts.IncDeletedCount();
                problematicUpdated++;
                break;
            }
          }
          catch (Exception e)
          {
            await DebugLogAsync("Error while saving problematic object: ", e);
            state = EnumFinishState.WITHERRORS;
            ISObjectBase isobjectBase = problematicobjects[i] as ISObjectBase;
            string identity = string.Empty;
            try
            {
              if (isobjectBase != null)
                identity = isobjectBase.ProtocolIdentity;
              if (isobjectBase is Product && StaticFunctions.ExceptionDeepSearch(e, "DUPLICATECATALOGUENUMBER"))
              {
                Product p = (Product)isobjectBase;
                if (!isobjectBase.ProtocolIdentity.ToLower().StartsWith("cn="))
                {
                  if (string.IsNullOrEmpty(identity)) identity = string.Empty; else identity += ", ";
                  identity += "cn=" + (isobjectBase as Product).CatalogueNumber;
                }
                try
                {
                  Product duplProduct = _BusinessCore.GetProduct(p.CatalogueNumber);
                  identity = identity + ", Duplicate UID: '" + duplProduct.UniqueID + "'";
                }
                catch (EdbItmNotExists)
                { }
              }
              if (isobjectBase is Product && StaticFunctions.ExceptionDeepSearch(e, "EMPTYCATALOGUENUMBER"))
              {
                if (string.IsNullOrEmpty(identity)) identity = string.Empty; else identity += ", ";
                string ean = (isobjectBase as Product).EAN;
                if (!string.IsNullOrEmpty(ean)) identity += "EAN=" + ean;
                else
                {
                  string name = (isobjectBase as Product).Name;
                  if (!string.IsNullOrEmpty(name)) identity += "name=" + name;
                }
              }
            }
            catch
            { }
            if (isobjectBase != null) await WriteImportErrorAsync(e, isobjectBase.UniqueID, this.ActionName, identity);
            else await WriteImportErrorAsync(e, problematicobjects[i].PrimaryKey.ToString(), this.ActionName, identity);
            IncFailedCounter(recordCounts, recordAction);
          }
        }
        if (duplicateProductsResolver != null) await duplicateProductsResolver.FinalizeCircularReferencesAsync();
        if (OnComparing != null)
        {
          OnComparing(position, position, string.Empty, currentCounter, out Cancel);
        }
        if (OnComparingAsync != null)
        {
          Cancel = await OnComparingAsync(position, position, string.Empty, currentCounter);
        }
        await _BusinessCore.WriteChangeObjectsAsync();
        _BusinessCore.ClearCollectionStore();
        if (isProductImport)
        {
          if (IsFirstProductImport)
            IsFirstProductImport = false;
        }
        if (problematicUpdated > 0)
        {
          if (OnFinishCompare != null) OnFinishCompare(successUpdated + problematicUpdated);
          if (OnFinishCompareAsync != null) await OnFinishCompareAsync(successUpdated + problematicUpdated);
        }
      }
      finally
      {
      	await System.Threading.Tasks.Task.WhenAny(new[]{writeChangeTask});
      	writeChangeCore.DBEngineMod.Dispose();
      }
      // The finish events come after the finally block, so they are raised only when the run
      // completes without cancelling or throwing.
      if (OnFinishAdd != null) OnFinishAdd(successAdded);
      if (OnFinishAddAsync != null) await OnFinishAddAsync(successAdded);
      if (state == EnumFinishState.UNDEFINED) state = EnumFinishState.SUCCESS;
      if (OnFinishAction != null) OnFinishAction((int)state);
      if (OnFinishActionAsync != null) await OnFinishActionAsync((int)state);
      recordCounts.ChildCounter = null;
      return state;
    }

    /// <summary>
    /// Bind modes accept either an ISObject or an ISObjectBase. Other modes read the external ID
    /// through ISObjectBase, so the reader must yield ISObjectBase objects there.
    /// </summary>
    private string getExternalID(BaseBusinessObject o)
    {
      string externalid;
      if (_Mode == EnumImportMode.BIND || _Mode == EnumImportMode.BIND_CHANGES)
      {
        if (o is ISObject)
          externalid = (o as ISObject).ExternalID;
        else
          externalid = (o as ISObjectBase).ISObject.ExternalID;
      }
      else
        externalid = (o as ISObjectBase).ISObject.ExternalID;
      return externalid;

    }

    /// <summary>
    /// Decides how a product record interacts with storeroom merging. The result starts as "no
    /// change" with IsInsert equal to the product's current insert state, and the caller applies it
    /// only when IsChange is true.
    /// </summary>
    private BeforeImportProductResult DoBeforeImportProduct(Product product, BaseObjectInfo currentIdentity, Storeroom mainStoreroom)
    {
      bool isInsert = (product.GetTotalSaveState() == EnumSaveState.ssInsert);
      BeforeImportProductResult result = new BeforeImportProductResult(isInsert);
      result.LoadFromXmlDisabled = false;
      result.IgnoredRecord = false;
      int IDMainStoreroom = 0;
      string strIDmainStoreroom = string.Empty;
      if (mainStoreroom != null)
      {
        IDMainStoreroom = mainStoreroom.IDStoreroom;
        strIDmainStoreroom = mainStoreroom.UniqueID;
      }
      // For a new product on a later product run, a recorded merge decides: if the merge came from
      // the main storeroom, the record updates the existing product instead; a merge from another
      // storeroom makes the record ignored.
      if (isInsert && _DuplicateCatalogueNumbers != null && !IsFirstProductImport)
      {
        int IDsourceStoreroom;
        Product existingProduct = FindExistingProductWithDuplicateCatalogueNumber(product.UniqueID, out IDsourceStoreroom);
        if (existingProduct != null && IDsourceStoreroom > 0)
        {
          if (IDsourceStoreroom == IDMainStoreroom)
          {
            result.ReplaceByProduct = existingProduct;
            result.IsInsert = false;
          }
          else result.IgnoredRecord = true;
        }
      }
      else if (!isInsert)
      {
        if (product.Storeroom != null)
        {
          if (currentIdentity != null)
          {
            // For a stored product with a storeroom, the record's STOREROOM/@UniqueID is compared
            // with the main storeroom and with the product's own storeroom. An empty value leaves
            // the result unchanged.
            string xmlIDstoreroom = StaticFunctions.GetNodeValue(currentIdentity.Node, "STOREROOM/@UniqueID");
            bool appendStoreroom = false;
            if (!string.IsNullOrEmpty(xmlIDstoreroom))
            {
              if (mainStoreroom != null)
              {
                // A record from a non-main storeroom is loaded only when the product has no
                // main-storeroom entry and already belongs to that storeroom. For example, a
                // record from S2 with the product in S2 and no main entry loads normally.
                if (xmlIDstoreroom != mainStoreroom.UniqueID)
                {
                  ProductInStoreroomCollection productInStorerooms = product.getProductInStorerooms();
                  if (!productInStorerooms.ContainsStoreroom(strIDmainStoreroom))
                    if (product.Storeroom.UniqueID == xmlIDstoreroom)
                      appendStoreroom = true;
                }
                else
                {
                  appendStoreroom = true;
                }
              }
              else if (product.Storeroom.UniqueID == xmlIDstoreroom)
                appendStoreroom = true;
              result.IgnoredRecord = !appendStoreroom;
              // A record that is not loaded may still carry an amount. The amount and its
              // storeroom are set on the product, and loading is disabled so the caller's bind
              // path saves the product instead.
              if (!appendStoreroom)
              {
                string strAmount = StaticFunctions.GetNodeValue(currentIdentity.Node, "AMOUNTINSTORE");
                if (!string.IsNullOrEmpty(strAmount))
                {
                  product.AmountInStore = (double)StaticFunctions.ConvertToSystemType(strAmount, typeof(double));
                  product.AmountForStoreroom = _BusinessCore.GetStoreroom(xmlIDstoreroom);
                  result.LoadFromXmlDisabled = true;
                }
              }
            }
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Replaces o with the existing product that absorbed this UniqueID when that merge came from
    /// the main storeroom, and returns true only in that case. It needs the option on and the
    /// duplicate table already created.
    /// </summary>
    private bool OnAddingNewProduct(string uniqueID, int IDMainStoreroom, ref ISObjectBase o)
    {
      if (this.AllowDuplicateCatalogueNumberFromDifferentStorerooms && _DuplicateCatalogueNumbers != null)
      {
        int IDsourceStoreroom;
        Product productHavingSameCatalogueNumber = FindExistingProductWithDuplicateCatalogueNumber(uniqueID, out IDsourceStoreroom);
        if (productHavingSameCatalogueNumber != null && IDsourceStoreroom > 0)
        {
          if (IDsourceStoreroom == IDMainStoreroom)
          {
            o = productHavingSameCatalogueNumber;
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Returns the merged product for a UniqueID and the storeroom of the record it absorbed. Both
    /// are null and 0 when the ID is unknown. The product can still be null when the lookup by ID
    /// finds nothing, which is why callers check both values.
    /// </summary>
    private Product FindExistingProductWithDuplicateCatalogueNumber(string uniqueID, out int IDStoreroom)
    {
      Product result = null;
      DuplicateCatalogueNumberItem item = this.DuplicateCatalogueNumbers.getItem(uniqueID);
      if (item != null)
      {
        result = _BusinessCore.GetProduct(item.IDTargetProduct, false);
        IDStoreroom = item.IDStoreroom;
      } else IDStoreroom = 0;
      return result;
    }

    /// <summary>
    /// Handles a product whose catalogue number already exists. It records the incoming UniqueID
    /// against the existing product and returns true only when the incoming storeroom differs from
    /// the existing one, in which case a storeroom entry is added and the product is saved.
    /// </summary>
    private bool DoOnDuplicateCatalogueNumber(Product newProduct, RecordCounts recordCounts)
    {
      Product existingProduct = _BusinessCore.GetProduct(newProduct.CatalogueNumber);
      // The mapping is recorded only when the incoming product has a storeroom. A second call for
      // the same UniqueID throws from the dictionary's Add.
      if (newProduct.Storeroom != null)
        DuplicateCatalogueNumbers.Add(newProduct.UniqueID, existingProduct.IDProduct, newProduct.IDStoreroom);
      // Read before any change, so the edited count is raised only for a product not already
      // touched during this exchange.
      bool wasImported = getWasObjectAlreadyEdited(existingProduct);
      bool isChange = false;
      // A product from the main storeroom copies its fields onto the existing product, leaving out
      // storerooms and AmountInStore. This alone leaves isChange false, so the method returns
      // false unless the storerooms differ.
      if ((newProduct.Storeroom != null) && newProduct.Storeroom.IsMain)
      {
      	Product.CloneProductOptions co = new Product.CloneProductOptions(true);
      	co.WithStorerooms = false;
        newProduct.CloneItemTo(existingProduct, co, "AmountInStore");
        isChange = false; 
      }
      if (existingProduct.IDStoreroom > 0 && newProduct.IDStoreroom > 0 && existingProduct.IDStoreroom != newProduct.IDStoreroom)
      {
        // The flag is set around the storeroom changes and always reset in the finally block. ALL
        // mode first resets storeroom items older than the core's DateImportStart.
        existingProduct.ProductInStoreroomsFromAllItemsDisabled = true;
        try
        {
          if (_Mode == EnumImportMode.ALL)
          {
            existingProduct.ProductInStorerooms.ResetOldItems(_BusinessCore.DateImportStart);
          }
          ProductInStoreroom productInStoreroom = existingProduct.AddNewStoreroom(newProduct.Storeroom);
          productInStoreroom.Amount = newProduct.AmountInStore;
          productInStoreroom.AmountValidOn = newProduct.AmountInStoreValidOn;
          // The new entry takes IDES2 from the incoming product, or its UniqueID when IDES2 is
          // empty.
          if (!string.IsNullOrEmpty(newProduct.IDES2)) productInStoreroom.IDES2 = newProduct.IDES2;
          else productInStoreroom.IDES2 = newProduct.UniqueID;
          // The stock total is the sum of the storeroom entries. For example, existing entry S1
          // with 5 plus new S2 with 3 gives 8, assuming no other entries.
          double? sum = existingProduct.ProductInStorerooms.GetSumAmount();
          if (sum != null) existingProduct.AmountInStore = (double)sum;
          isChange = true;
        }
        finally
        {
          existingProduct.ProductInStoreroomsFromAllItemsDisabled = false;
        }
      }
      if (isChange)
      {
        existingProduct.Save();
        if (!wasImported && recordCounts != null)
        {
          recordCounts.IncEditedCount();
        }
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// Async twin of DoOnDuplicateCatalogueNumber, with the same rules. The storeroom reset, the
    /// new entry, the sum and the save are awaited.
    /// </summary>
    private async Task<bool> DoOnDuplicateCatalogueNumberAsync(Product newProduct, RecordCounts recordCounts)
    {
      Product existingProduct = _BusinessCore.GetProduct(newProduct.CatalogueNumber);
      if (newProduct.Storeroom != null)
        DuplicateCatalogueNumbers.Add(newProduct.UniqueID, existingProduct.IDProduct, newProduct.IDStoreroom);
      bool wasImported = getWasObjectAlreadyEdited(existingProduct);
      bool isChange = false;
      if ((newProduct.Storeroom != null) && newProduct.Storeroom.IsMain)
      {
        Product.CloneProductOptions co = new Product.CloneProductOptions(true);
        co.WithStorerooms = false;
        newProduct.CloneItemTo(existingProduct, co, "AmountInStore");
        isChange = false;
      }
      if (existingProduct.IDStoreroom > 0 && newProduct.IDStoreroom > 0 && existingProduct.IDStoreroom != newProduct.IDStoreroom)
      {
        existingProduct.ProductInStoreroomsFromAllItemsDisabled = true;
        try
        {
          if (_Mode == EnumImportMode.ALL)
          {
            await existingProduct.ProductInStorerooms.ResetOldItemsAsync(_BusinessCore.DateImportStart);
          }
          ProductInStoreroom productInStoreroom = await existingProduct.AddNewStoreroomAsync(newProduct.Storeroom);
          productInStoreroom.Amount = newProduct.AmountInStore;
          productInStoreroom.AmountValidOn = newProduct.AmountInStoreValidOn;
          if (!string.IsNullOrEmpty(newProduct.IDES2)) productInStoreroom.IDES2 = newProduct.IDES2;
          else productInStoreroom.IDES2 = newProduct.UniqueID;
          double? sum = await existingProduct.ProductInStorerooms.GetSumAmountAsync();
          if (sum != null) existingProduct.AmountInStore = (double)sum;
          isChange = true;
        }
        finally
        {
          existingProduct.ProductInStoreroomsFromAllItemsDisabled = false;
        }
      }
      if (isChange)
      {
        await existingProduct.SaveAsync();
        if (!wasImported && recordCounts != null)
        {
          recordCounts.IncEditedCount();
        }
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// Outcome of DoBeforeImportProduct. prevIsInsert keeps the insert state the object had when it
    /// was created, so IsChange can detect that IsInsert was switched.
    /// </summary>
    private class BeforeImportProductResult
    {
      public bool IgnoredRecord;
      public bool LoadFromXmlDisabled;
      public bool IsInsert;
      private bool prevIsInsert;
      public Product ReplaceByProduct;
      public bool IsChange
      {
        get
        {
          // True when a replacement product is set, or when the record is ignored, loading is
          // disabled, or IsInsert differs from its starting value.
          return (ReplaceByProduct != null) || !((!IgnoredRecord) && (!LoadFromXmlDisabled) && (IsInsert == prevIsInsert));
        }
      }
      public BeforeImportProductResult(bool isInsert)
      {
        prevIsInsert = isInsert;
        IsInsert = isInsert;
      }
    }

    /// <summary>
    /// Counts a failure by the intended action. Any other state, such as ssIgnore, is not counted.
    /// </summary>
    private static void IncFailedCounter(RecordCounts recordCounts, EnumSaveState recordAction)
    {
      switch (recordAction)
      {
        case EnumSaveState.ssInsert:
          recordCounts.IncFailedAddCount();
          break;
        case EnumSaveState.ssUpdate:
          recordCounts.IncFailedEditCount();
          break;
        case EnumSaveState.ssDelete:
          recordCounts.IncFailedDeleteCount();
          break;
      }
    }
    /// <summary>
    /// Books one processed object. A deleted object counts as deleted. An object not touched
    /// earlier in this exchange counts as added, edited or unchanged on the global counter
    /// (unchanged goes to the child after the first run). One touched earlier counts as edited or
    /// unchanged on the child counter.
    /// </summary>
    private void IncUpdateCounter(RecordCounts globalCounter, RecordCounts currentCounter, BaseBusinessObject o, DateTime importStart, bool isFirstImport, bool editedBefore, EnumSaveState action)
    {
      bool isDeleted = false;
      if (o is ISObject) isDeleted = (o as ISObject).IsDeleted;
      else if (o is ISObjectBase) isDeleted = (o as ISObjectBase).ISObject.IsDeleted;
      if (isDeleted)
      {
        globalCounter.IncDeletedCount();
      }
      else
      {
        if (!editedBefore)
        {
          // For example, an update whose ChangedOn falls after importStart counts as edited, and
          // one with both dates before it counts as unchanged.
          if (action == EnumSaveState.ssInsert || getIsObjectEditedNow(o, importStart))
          {
            if (action == EnumSaveState.ssInsert) globalCounter.IncAddedCount();
            else globalCounter.IncEditedCount();
          }
          else
          {
            if (isFirstImport) { globalCounter.IncUnchangedCount(); }
            else currentCounter.IncUnchangedCount();
          }
        }
        else
        {
          if (getIsObjectEditedNow(o, importStart))
          {
            currentCounter.IncEditedCount();
          }
          else currentCounter.IncUnchangedCount();
        }
      }
    }
    /// <summary>
    /// Existing objects go to the global counter on the first run of a type and to the child
    /// counter afterwards.
    /// </summary>
    private static void IncExistingCounter(RecordCounts globalCounter, RecordCounts currentCounter, bool isFirstImport)
    {
      if (isFirstImport) globalCounter.IncExistingCount();
      else currentCounter.IncExistingCount();
    }
    /// <summary>
    /// Same first-run split for records whose insert was blocked.
    /// </summary>
    private static void IncIgnoredNewCounter(RecordCounts globalCounter, RecordCounts currentCounter, bool isFirstImport, EnumSaveState state, BaseBusinessObject o)
    {
      if (isFirstImport) globalCounter.IncIgnoredNewCount();
      else currentCounter.IncIgnoredNewCount();
    }

    /// <summary>
    /// True when the object was created or changed on or after the core's DateImportStart, meaning
    /// earlier in this exchange. Other object kinds and any exception give false.
    /// </summary>
    private bool getWasObjectAlreadyEdited(BaseBusinessObject o)
    {
      try
      {
        if ((o is ISObjectBase) && ((o as ISObjectBase).ISObject != null))
        {
          ISObjectBase isb = o as ISObjectBase;
          if ((isb.ISObject.CreatedOn.CompareTo(_BusinessCore.DateImportStart) >= 0) ||
            (isb.ChangedOn.CompareTo(_BusinessCore.DateImportStart) >= 0)) return true;
          else return false;
        }
        else if (o is ISObject)
        {
          ISObject isb = o as ISObject;
          if ((isb.CreatedOn.CompareTo(_BusinessCore.DateImportStart) >= 0) ||
            (isb.ChangedOn.CompareTo(_BusinessCore.DateImportStart) >= 0)) return true;
          else return false;
        }
        else return false;
      }
      catch
      {
        return false;
      }
    }
    /// <summary>
    /// True when the object was created or changed on or after this run's importStart. Outside
    /// server mode, pending or recent partial updates also count. Objects that are neither kind,
    /// and exceptions, give true, so they are counted as edited.
    /// </summary>
    private bool getIsObjectEditedNow(BaseBusinessObject o, DateTime importStart)
    {
      try
      {
        if ((o is ISObjectBase) && ((o as ISObjectBase).ISObject != null))
        {
          ISObjectBase isb = o as ISObjectBase;
          if ((isb.ISObject.CreatedOn.CompareTo(importStart) >= 0) ||
            (isb.ChangedOn.CompareTo(importStart) >= 0)) return true;
          else if (!_BusinessCore.ServerMode)
          {
            if ((isb.IsPartiallyUpdatedAndNotSaved()) || (isb.WasCurrentlyPartiallyUpdated())) return true;
          }
          return false;
        }
        else if (o is ISObject)
        {
          ISObject isb = o as ISObject;
          if ((isb.CreatedOn.CompareTo(importStart) >= 0) ||
            (isb.ChangedOn.CompareTo(importStart) >= 0)) return true;
          else return false;
        }
        else return true;
      }
      catch
      {
        return true;
      }
    }
    /// <summary>
    /// Builds the exception's type name, a colon, the message and the stack trace, joined with no
    /// separator between the message and the trace.
    /// </summary>
    private string GetExceptionMessage(Exception E)
    {
      StringBuilder strMsg = new StringBuilder();
      strMsg.Append(E.GetType().Name);
      strMsg.Append(": ");
      strMsg.Append(E.Message);
      strMsg.Append(E.StackTrace);
      return strMsg.ToString();
    }
    /// <summary>
    /// Records an import error. It sets LastError, then calls a stored procedure with 8 parameters,
    /// or with 9 (adding ClientID to the _ex procedure) when client IDs are used outside server
    /// mode. A write failure gets the error text added under Data["Error"] and is rethrown.
    /// </summary>
    private void WriteImportError(Exception e, string externalid, string Action, string ProtocolIdentity)
    {
      string ErrorDescription = StaticFunctions.ExceptionsToString(e, true, true, true);
      _LastError = "ExternalID: " + externalid + ", ProtocolIdentity: " + ProtocolIdentity + ", Action: " + Action + ", Error: " + ErrorDescription;
      int paramsCount = 8;
      if (_BusinessCore.UseClientIDForImportTables && !_BusinessCore.ServerMode) paramsCount++;
      SqlParameter[] myParams = new SqlParameter[paramsCount];
      myParams[0] = new SqlParameter("@strExternalID", externalid);
      myParams[1] = new SqlParameter("@intISObjectType", isobjecttype.PrimaryKey);
      myParams[2] = new SqlParameter("@importstate", -1);
      myParams[3] = new SqlParameter("@strError", e.GetType().Name);
      // Single quotes in the description and in the protocol identity are doubled before binding,
      // and a null identity becomes empty.
      myParams[4] = new SqlParameter("@strErrorDescription", ErrorDescription.Replace("'", "''"));
      myParams[5] = new SqlParameter("@strAction", Action);
      myParams[6] = new SqlParameter("@ExchangeID", this._BusinessCore.ExchangeID);
      if (ProtocolIdentity == null) ProtocolIdentity = string.Empty;
      myParams[7] = new SqlParameter("@ProtocolIdentity", ProtocolIdentity.Replace("'", "''"));
      string procNameClient = "sp_insert_import_error_client";
      if (_BusinessCore.UseClientIDForImportTables && !_BusinessCore.ServerMode)
      {
        procNameClient = "sp_insert_import_error_client_ex";
        myParams[8] = new SqlParameter("@ClientID", this._BusinessCore.ClientID);
      }

      try
      {
        // Server mode always uses the base procedure with eight parameters, whatever
        // UseClientIDForImportTables says.
        if (_BusinessCore.ServerMode) _BusinessCore.DBEngineMod.ExecuteNonQuery(CommandType.StoredProcedure, "sp_insert_import_error", myParams);
        else _BusinessCore.DBEngineMod.ExecuteNonQuery(CommandType.StoredProcedure, procNameClient, myParams);
      }
      catch (Exception eOuter)
      {
        eOuter.Data.Add("Error", ErrorDescription);
        throw;
      }
    }
    /// <summary>
    /// Async version with the same parameters and procedure choice. A write failure propagates
    /// unchanged, without the added Data entry.
    /// </summary>
    private async Task WriteImportErrorAsync(Exception e, string externalid, string Action, string ProtocolIdentity)
    {
      string ErrorDescription = StaticFunctions.ExceptionsToString(e, true, true, true);
      _LastError = "ExternalID: " + externalid + ", ProtocolIdentity: " + ProtocolIdentity + ", Action: " + Action + ", Error: " + ErrorDescription;
      int paramsCount = 8;
      if (_BusinessCore.UseClientIDForImportTables && !_BusinessCore.ServerMode) paramsCount++;
      SqlParameter[] myParams = new SqlParameter[paramsCount];
      myParams[0] = new SqlParameter("@strExternalID", externalid);
      myParams[1] = new SqlParameter("@intISObjectType", isobjecttype.PrimaryKey);
      myParams[2] = new SqlParameter("@importstate", -1);
      myParams[3] = new SqlParameter("@strError", e.GetType().Name);
      myParams[4] = new SqlParameter("@strErrorDescription", ErrorDescription.Replace("'", "''"));
      myParams[5] = new SqlParameter("@strAction", Action);
      myParams[6] = new SqlParameter("@ExchangeID", this._BusinessCore.ExchangeID);
      if (ProtocolIdentity == null) ProtocolIdentity = string.Empty;
      myParams[7] = new SqlParameter("@ProtocolIdentity", ProtocolIdentity.Replace("'", "''"));
      string procNameClient = "sp_insert_import_error_client";
      if (_BusinessCore.UseClientIDForImportTables && !_BusinessCore.ServerMode)
      {
        procNameClient = "sp_insert_import_error_client_ex";
        myParams[8] = new SqlParameter("@ClientID", this._BusinessCore.ClientID);
      }

      if (_BusinessCore.ServerMode) await _BusinessCore.DBEngineMod.ExecuteNonQueryAsync(CommandType.StoredProcedure, "sp_insert_import_error", myParams);
      else await _BusinessCore.DBEngineMod.ExecuteNonQueryAsync(CommandType.StoredProcedure, procNameClient, myParams);
    }

    /// <summary>
    /// Relays identity-reading progress from the reader to OnReadIdentities while Import has it
    /// attached.
    /// </summary>
    public void CatchReadIdentities(int position)
    {
      if (this.OnReadIdentities != null)
        this.OnReadIdentities(position);
    }
  }
}
