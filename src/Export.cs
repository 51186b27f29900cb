/*
 * Writes business objects of one configured object type into an XML exchange file: all of them,
 * only the changed ones, or a chosen set of unique IDs. Each public export method resolves the
 * object type and builds an ExchConfig, from ExportDocument when it is set and otherwise from the
 * ExportConfig string. It then starts the writer with a DATA root element, wraps the source in a
 * reader and hands everything to ExportData. ExportData serializes each object into an element,
 * inserts it, gathers picture paths and raises progress events. In its finally block it closes and
 * saves the output, clears the writer field and applies the optional XSLT to the saved file. The
 * writer comes from the data connector when the connector offers one; otherwise it is a private
 * XmlBuilder that either streams to the file or buffers a document until Save.
 */
namespace Quaretix.InShop.DataExchange
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Xml;
	using Quaretix.InShop.BusinessLayer;
	using Quaretix.InShop.BusinessLayer.BusinessConfig;
	using Quaretix.InShop.Misc.Exceptions;
	using Quaretix.InShop.BusinessLayer.DataExchangeConfig;
	using Quaretix.InShop.DataTransfer;
    using System.Xml.Xsl;
    using System.Xml.XPath;
    using System.IO;
    using System.Collections.Generic;
    using Quaretix.InShop.DataConnectors;
	using Quaretix.InShop.Misc.ExceptionHelper;
    using Quaretix.InShop.Misc.Helpers;
    using System.Linq;

	/// <summary>
	/// Exports business objects to an XML exchange file.
	/// </summary>
	public class Exporter
	{
		private BusinessCore _BusinessCore;
		/// <summary>
		/// Set only by the constructor that takes UserData. When it implements
		/// IContinuousDataAccessProvider, CreateXml takes its writer instead of creating a
		/// file-based XmlBuilder.
		/// </summary>
		private DataConnector _DataConnector=null;		

		public Exporter(BusinessCore inBusinessCore)
		{
			_BusinessCore = inBusinessCore;			
		}

		public Exporter(BusinessCore inBusinessCore, UserData userData)
		{
			_BusinessCore = inBusinessCore;
			_UserData = userData;
			if (_UserData != null)
				_DataConnector = _UserData.DataConnector;
		}
		
		/// <summary>
		/// When non-null, every export method builds its ExchConfig from this document and ignores
		/// ExportConfig.
		/// </summary>
		XmlDocument _ExportDocument = null;
		private UserData _UserData;
        private String _ExportConfig;
		private bool _WithPictures;
        private IXmlInshopDocumentWriter _XmlBuilder;
        private string _ActiveNode;
        private string _ExchangeID;
        private DateTime _LastModifiedDate;
        private string _XslTransformFile = string.Empty;
		private bool _AppliedFilter;
		/// <summary>
		/// Each export method overwrites this before writing: emChanges, emSelected or emAll.
		/// </summary>
		private EnumExchangeMode _Mode = EnumExchangeMode.emAll;
		/// <summary>
		/// True streams each object to the output file as it is inserted; false keeps the whole
		/// document in memory and writes it at Save.
		/// </summary>
		private bool _WriteObjectsImmediately = true;
		// useful when we're processing huge amount of data and we have enough memory for process but not for keeping it in memory
        private string _TransformData;

		public bool WithPictures
		{
			get	{ return _WithPictures; }
			set	{ _WithPictures = value; }
		}

		public string PartialDataUpdate
		{
			get;
			set;
		}

		string _OutputFile = null;

        public String ExportConfig
        {
            get { return _ExportConfig; }
            set { _ExportConfig = value; }
        }

		public XmlDocument ExportDocument
		{
			get { return _ExportDocument; }
			set { _ExportDocument = value; }
		}

		public string XslTransformFile
		{
			get {return _XslTransformFile;}
			set { _XslTransformFile = value; }
		}

		public bool WriteObjectsImmediately
		{
			get { return _WriteObjectsImmediately; }
			set { _WriteObjectsImmediately = value; }
		}

        public string ActiveNode
        {
            get { return _ActiveNode; }
            set { _ActiveNode = value; }
        }

        public string ExchangeID
        {
            get { return _ExchangeID; }
            set { _ExchangeID = value; }
        }

        public DateTime LastModifiedDate
        {
            get { return _LastModifiedDate; }
            set { _LastModifiedDate = value; }
        }

		/// <summary>
		/// Read only by PrepareExport, which copies it to
		/// BusinessCore.ExportIncludingAnonymizedAccounts, so it must be set before that call to
		/// take effect.
		/// </summary>
		public bool IncludeAnonymizedAccounts
		{
			get;
			set;
		}

        public void PrepareExport()
        {
            PrepareExport(false);
        }
        public void PrepareExport(bool ES)
        {
            PrepareExport(ES, DateTime.MinValue, false);
        }
        /// <summary>
        /// Prepares the database-side change set before a change export. In server mode it calls
        /// the server procedure with the exchange ID and the user's nest, and adds the start date
        /// only when UseSelectionCriteriaOnServer is true. On a client, ES passes LastModifiedDate
        /// to the ES variant; otherwise the client procedure returns a date that becomes the new
        /// LastModifiedDate.
        /// </summary>
        public void PrepareExport(bool ES, DateTime from, bool UseSelectionCriteriaOnServer)
        {
			_BusinessCore.ExportIncludingAnonymizedAccounts = IncludeAnonymizedAccounts;
			if (_BusinessCore.ServerMode)
            {
                SqlParameter[] ps;
                if (UseSelectionCriteriaOnServer)
                    ps = new SqlParameter[]{
                              new SqlParameter("@strExchangeID", ExchangeID),
                              new SqlParameter("@intNestID", _BusinessCore.UserSession.UserNest.IDNest),
                              new SqlParameter("@datDateFrom", from)
                    };
                else
                    ps = new SqlParameter[]{
                              new SqlParameter("@strExchangeID", ExchangeID),
                              new SqlParameter("@intNestID", _BusinessCore.UserSession.UserNest.IDNest)
                    };
                _BusinessCore.DBEngineMod.ExecuteNonQuery(System.Data.CommandType.StoredProcedure, "sp_prepare_changeobjects_server", ps);

            }
            else
            {
                string s = _BusinessCore.ClientID;
                if (ES)
                {
                    SqlParameter[] ps = new SqlParameter[]{
                              new SqlParameter("@datFrom", LastModifiedDate),
                              new SqlParameter("@ClientID", s)
                          };
                    _BusinessCore.DBEngineMod.ExecuteNonQuery(System.Data.CommandType.StoredProcedure, "sp_prepare_changeobjects_client_ex_for_es", ps);

                }
                else
                {
                    SqlParameter[] ps = new SqlParameter[] { new SqlParameter("@ClientID", s) };
                    // The first column of the first returned row is read as a date and replaces
                    // LastModifiedDate.
                    using (IDataReader rdr = _BusinessCore.DBEngineMod.ExecuteReader(System.Data.CommandType.StoredProcedure, "sp_prepare_changeobjects_client_ex", ps))
                    {
                        rdr.Read();
                        _LastModifiedDate = rdr.GetDateTime(0);
                        rdr.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the later of the exchange's datDateTime and datExportedTo, ignoring
        /// datExportedTo when it is NULL, or DateTime.MinValue when no row matches ExchangeID.
        /// Example: datDateTime 10:00 with datExportedTo 12:00 gives 12:00; with datExportedTo NULL
        /// the result is 10:00.
        /// </summary>
        private DateTime GetExchangeStartDate()
        {
            DateTime r = DateTime.MinValue;
            string query = "Select top 1 datDateTime, datExportedTo from EXCH_Exchange where strExchangeID=@strExchangeID";
            using (IDataReader rdr = _BusinessCore.DBEngineMod.ExecuteReader(CommandType.Text, query, new SqlParameter[] { new SqlParameter("@strExchangeID", ExchangeID) }))
            {
                if (rdr.Read())
                {
                    DateTime dt = rdr.GetDateTime(0);
                    r = dt;
                    if (!rdr.IsDBNull(1))
                    {
                        DateTime dtex = rdr.GetDateTime(1);
                        if (dtex > dt)
                            r = dtex;
                    }
                }
                rdr.Close();
            }
            return r;
        }

		/// <summary>
		/// Passed to the writer at start. For the private XmlBuilder, a full export that is not
		/// bound then writes Mode="changes" instead of "all".
		/// </summary>
		public bool AppliedFilter
		{
			get { return _AppliedFilter; }
			set { _AppliedFilter = value; }
		}

		/// <summary>
		/// Creates an XML document programatically.
		/// </summary>
		public void CreateXml(bool isChange, bool isBind, string ISObjectTypeConfig, ExchConfig config)
		{
			// A writer already held in the field is reused. Otherwise the connector's writer is
			// taken when offered, and only then is a new XmlBuilder created on OutputFile.
			if (_DataConnector != null)
			{
				IContinuousDataAccessProvider dop = _DataConnector as IContinuousDataAccessProvider;
				if (dop != null)
					_XmlBuilder = dop.GetXmlWriter();
			}
			if (_XmlBuilder == null)
				_XmlBuilder = new XmlBuilder(_OutputFile, _WriteObjectsImmediately);
			// Opens the DATA root with its Mode attribute. The private builder does nothing here
			// if its root is already open.
			_XmlBuilder.StartWriteWithMode(isChange, isBind, AppliedFilter, ISObjectTypeConfig, config);
		}
		
		/// <summary>
		/// Drops the output of an export that failed before its data were written (closing the file of its own builder).
		/// </summary>
		private void DropXml()
		{
			(_XmlBuilder as XmlBuilder)?.Dispose();
			// Only the private builder owns a file to close; a connector's writer is just
			// released. Clearing the field makes the next CreateXml obtain a fresh writer.
			_XmlBuilder = null;
		}

		public EnumFinishState ExportChanges(DateTime From, string ISObjectTypeConfig)
        {
            return ExportChanges(From, ISObjectTypeConfig, false);
        }

        public EnumFinishState ExportChanges(DateTime From, string ISObjectTypeConfig, bool useSelectionCriteriaOnServer)
        {
            // Server mode prepares the change set first. The date is sent to the server only when
            // requested and From is later than DateTime.MinValue, so a MinValue From never passes
            // a date.
            if (_BusinessCore.ServerMode)
                PrepareExport(false, From, useSelectionCriteriaOnServer && From > DateTime.MinValue);

            
			_Mode = EnumExchangeMode.emChanges;

            List<DefaultProps> pst;
            ISObjectType isot = StaticFuncs.GetIsObjectType(_BusinessCore, ISObjectTypeConfig, out pst);
            if (isot == null)
                throw new EISObjectTypeNotExists(ISObjectTypeConfig);
            ExchConfig exchConfig;
            if (_ExportDocument == null)
                exchConfig = new ExchConfig(ExportConfig, this._ActiveNode);
            else
                exchConfig = new ExchConfig(this.ExportDocument, this._ActiveNode);
			
            // The writer is started before the reader is built, so any failure in the try below
            // drops it to release the output.
            this.CreateXml(true, exchConfig.Bind, ISObjectTypeConfig, exchConfig);

            ChangeReader changes;
            try
            {
                if (exchConfig.Bind)
                    changes = new ChangeReader(exchConfig, _BusinessCore, From, isot.PrimaryKey, pst);
                else
                    changes = new ChangeReader(_BusinessCore, From, isot.PrimaryKey, pst);

				// Lets subscribers inspect or adjust the config after the reader exists but before
				// any object is written.
				if(OnReadConfig != null)
                    OnReadConfig(new ExportConfigEventArgs(exchConfig));
            }
            catch
            {
                DropXml();
                throw;
            }
			// Every object element is named after the config's root property.
			return this.ExportData(changes, exchConfig, exchConfig.RootItem.Property);
		}

		public EnumFinishState ExportSelected(string[] uids, string ISObjectTypeConfig)
		{
			_Mode = EnumExchangeMode.emSelected;

            List<DefaultProps> pst;
            ISObjectType isot = StaticFuncs.GetIsObjectType(_BusinessCore, ISObjectTypeConfig, out pst);
            if (isot == null)
                throw new EISObjectTypeNotExists(ISObjectTypeConfig);
			ExchConfig exchConfig;
			if (_ExportDocument == null)
				exchConfig = new ExchConfig(ExportConfig, this._ActiveNode);
			else
				exchConfig = new ExchConfig(this.ExportDocument, this._ActiveNode);
			// Started as a change export, so the DATA element gets Mode bind_changes or changes,
			// never all.
			this.CreateXml(true, exchConfig.Bind, ISObjectTypeConfig, exchConfig);

			SelectedReader selected;

			try
			{
				if (exchConfig.Bind)
					selected = new SelectedReader(exchConfig,_BusinessCore, uids, isot.PrimaryKey, pst);
				else
					selected = new SelectedReader(_BusinessCore, uids, isot.PrimaryKey, pst);

				if(OnReadConfig != null)
					OnReadConfig(new ExportConfigEventArgs(exchConfig));
			}
			catch
			{
				DropXml();
				throw;
			}
			return this.ExportData(selected, exchConfig, exchConfig.RootItem.Property);
		}

		/// <summary>
		/// This represents the global data mode ( complete, changes, changes since exchange or selected items ) during the current export
		/// Because new join are new added objects, by this mode exporter can decide to export or not
		/// the joinded related objects...
		/// </summary>
		public EnumExchangeMode Mode
		{
			get { return _Mode;}
		}
		public EnumFinishState ExportAll(string ISObjectTypeConfig)
		{
            List<DefaultProps> pst;
            // In server mode for an exchange, the export is limited to the later of the exchange's
            // start and exported-to dates, when a row is recorded.
            if (_BusinessCore.ServerMode && _BusinessCore.ForExchange)
            {
                DateTime exchdate = this.GetExchangeStartDate();
                if (exchdate > DateTime.MinValue)
                    _BusinessCore.LimitExportTo = exchdate;
            }
            // Unlike the other entry points, an unknown object type is not yet an error. The name
            // is then looked up, upper-cased, as a business collection, whose ItemType class
            // drives the reader instead.
            ISObjectType isty = StaticFuncs.GetIsObjectTypeOrNull(_BusinessCore, ISObjectTypeConfig, out pst);
			
			_Mode = EnumExchangeMode.emAll;
			
			bool special = false;
			string className = String.Empty;

            if (isty == null)
            {
                object collection = _BusinessCore.Config.Collections[ISObjectTypeConfig.ToUpper()];

                if (collection == null)
                    throw new EISObjectTypeNotExists(ISObjectTypeConfig);

                BusinessCollectionConfig collectionConfig = collection as BusinessCollectionConfig;
                className = collectionConfig.ItemType;
                special = true;
            }

			ExchConfig exchConfig;
			if (this._ExportDocument == null)
				exchConfig = new ExchConfig(ExportConfig, this._ActiveNode);
			else
                exchConfig = new ExchConfig(this._ExportDocument, this._ActiveNode);
			// False marks a full export; with AppliedFilter set, the builder still labels it
			// changes.
			CreateXml(false, exchConfig.Bind, ISObjectTypeConfig, exchConfig);
			AllItemsReader items;
			try
			{
                if (special)
                {
                    // The class name is tried as given first, then qualified with the
                    // BussinesLayer assembly name.
                    Type tp = Type.GetType(className);
                    if (tp == null)
                        tp = Type.GetType(className + ", BussinesLayer");
                    items = new AllItemsReader(tp, _BusinessCore, pst);

                }
                else if (exchConfig.Bind)
					items = new AllItemsReader(isty.PrimaryKey, exchConfig, _BusinessCore, pst);
				else
					items = new AllItemsReader(isty.PrimaryKey, _BusinessCore, pst);

				if(OnReadConfig != null)
					OnReadConfig(new ExportConfigEventArgs(exchConfig));
			}
			catch
			{
				DropXml();
				throw;
			}
			return this.ExportData(items, exchConfig, exchConfig.RootItem.Property);
		}

		/// <summary>
		/// Progress event, raised for item 0, for every 256th item and after more than half a
		/// second without a report, and once more at the end. A handler that sets Cancel stops the
		/// export.
		/// </summary>
		public event Export OnExport;
		/// <summary>
		/// Raised once before the loop with the root name, the item count and the source
		/// collection.
		/// </summary>
		public event InitExport OnInitExport;
		public event ChangeExchangeConfig OnReadConfig;
		/// <summary>
		/// Raised before each object is serialized; handlers may replace ExportConfig on the args
		/// to change how that one object is written.
		/// </summary>
		public event ChangeExchangeConfig BeforeExportXml;

		// this property is set to true if the exporter is wrinting data which require refreshing templates
		public bool TemplatePrecompileRequired { get; set; }

		public string TransformData { get { return _TransformData; } }

		/// <summary>
		/// Rewrites the saved output through the XSLT in place. The file is moved aside to
		/// OutputFile.tmp, after removing any leftover .tmp, then transformed back into OutputFile
		/// as UTF-8, and the .tmp is deleted. The writer must already have saved and closed the
		/// file.
		/// </summary>
		private void TransformXml()
		{
			XslCompiledTransform xslt = new XslCompiledTransform();
			xslt.Load(_XslTransformFile);
			string s = this._OutputFile + ".tmp";
			if (File.Exists(s))
				File.Delete(s);
			File.Move(_OutputFile, s);
			using ( XmlReader xmlr = new XmlTextReader(s) )
			{
				using (XmlWriter xml = new XmlTextWriter(this._OutputFile, System.Text.Encoding.UTF8) )
				{
					xslt.Transform(xmlr, xml);
				}
			}
			File.Delete(s);
		}

		public string OutputFile
		{
			get {return _OutputFile;}
			set {_OutputFile = value;}
		}

		/// <summary>
		/// Accumulates picture entries across exports; ExportData never clears it.
		/// </summary>
		List<PictureInfo> _PictureInfos = new List<PictureInfo>();

		public List<PictureInfo> PictureInfos
		{
			get { return _PictureInfos; }
		}

		/// <summary>
		/// Adds the object's pictures for the current PicturesExportMode, tolerating a null result
		/// and skipping entries whose Path is empty.
		/// </summary>
		private void InsertPictureInfo(BaseBusinessObject busObject)
		{
			PictureInfo[] picInfos = busObject.GetPictureInfos(PicturesExportMode);
			if (picInfos != null)
			{
				foreach(PictureInfo pic in picInfos)
				{
					if (pic.Path != string.Empty)
					{
						_PictureInfos.Add(pic);
					}
				}
			}
		}

		bool _InsertedMode;

		/// <summary>
		/// Restricts the export to newly added or changed items.
		/// </summary>
		public bool InsertedMode
		{
			get { return _InsertedMode; }
			set { _InsertedMode = value; }
		}

		/// <summary>
		/// In InsertedMode, an ISObjectBase whose ISObject has a ServerUpdating date is skipped.
		/// Any other object, and every object outside InsertedMode, passes.
		/// </summary>
		private bool CheckInsertedMode(BaseBusinessObject bO)
		{
			bool ok = true;
			if (InsertedMode)
			{
				if (bO is ISObjectBase && (bO as ISObjectBase).ISObject.ServerUpdating != DateTime.MinValue)
					// this exporter should export only new items and changed items
					ok = false;
			}
			return ok;
		}

        /// <summary>
        /// Static, so all exporters in the process share it. Once set, later calls skip both the
        /// stored-flag lookup and the update.
        /// </summary>
        private static Boolean? _IsCatNumInISObjectEnsured = null;
        /// <summary>
        /// Copies product catalogue numbers into ISObject.strTextID before product pictures are
        /// collected. A flag stored on the server prevents running the update again after it has
        /// succeeded.
        /// </summary>
        private void EnsureProductsCatNumInISObject()
        {
            if (!_IsCatNumInISObjectEnsured.HasValue)
            {
                bool isdone = _BusinessCore.readSVRGarbageBool("EXCHANGE.CatNumInISObjectExecuted", false);
                if(!isdone)
                    callSaveCatNumInISObject();
                _IsCatNumInISObjectEnsured = true;
            }
        }

        private void callSaveCatNumInISObject()
        {
            string query = @"update dbo.ISObject
    Set strTextID = ProductBase.strCatalogueNumber
from ISObject
    INNER JOIN(dbo.Product
        INNER JOIN dbo.ProductBase ON Product.intIDProductBase = ProductBase.intIDProductBase
     ) ON Product.intIDISObject = ISobject.intIDISObject and ISObject.intIDISObjectType = 4 and ISObject.bitIsDeleted = 0";
            _BusinessCore.DBEngineMod.ExecuteNonQuery("callSaveCatNumInISObject", CommandType.Text, query);
            // The flag is written only after the update returns. If the update throws, neither
            // this flag nor the static one is set, so the next check tries again.
            _BusinessCore.writeSVRGarbage("EXCHANGE.CatNumInISObjectExecuted", true);
        }

        /// <summary>
        /// The main loop shared by all export methods. From here on it owns the writer: the finally
        /// block closes the root, saves, records OutputCount, clears the writer field and the
        /// core's stores, and runs the XSLT if one is set.
        /// </summary>
        private EnumFinishState ExportData(IObjectReader dataReader, ExchConfig cfg, string name)
		{
            EnumFinishState result = EnumFinishState.SUCCESS;
            ExportEventArgs args = new ExportEventArgs(0);
			try
			{
				if(OnInitExport != null)
					OnInitExport(new InitEventArgs(name, dataReader.Count, dataReader.Collection));

                // Replaces an enabled cache with an empty, disabled CacheManager; ExportData does
                // not restore the previous cache afterwards.
                if (_BusinessCore.Cache.Enabled)
                {
                    _BusinessCore.Cache = new Quaretix.InShop.Misc.Cache.CacheManager("CacheEmpty", "CacheEmpty");
                    _BusinessCore.Cache.Enabled = false;
                }

				// The reader's handler sees each object's config before serialization. It is
				// detached again in finally so that repeated exports do not stack handlers.
				this.BeforeExportXml += new ChangeExchangeConfig(dataReader.ChangeExchangeConfig);
				DateTime dtMark = DateTime.Now;
                String uid = string.Empty;
                String catNum = string.Empty;
				for(int i = 0; i < dataReader.Count; i++)
				{
                    // Reset for each item so the error message below names only the failing
                    // object.
                    uid = catNum = string.Empty;
                    try
                    {
                        BaseBusinessObject busObject = dataReader.GetObject(i);
                        if (CheckInsertedMode(busObject))
                        {
                            XmlElement element = _XmlBuilder.CreateElement(name);
                            // A fresh args object per item carries the shared config and the
                            // index. The object is serialized with whatever config the handlers
                            // leave on it.
                            ExportConfigEventArgs eArgs = new ExportConfigEventArgs(cfg, i);
                            if (this.BeforeExportXml != null)
                                this.BeforeExportXml(eArgs);

                            if (busObject is ISObjectBase)
                            {
                                uid = (busObject as ISObjectBase).UniqueID;
                                if (busObject is Product)
                                {
                                    catNum = (busObject as Product).CatalogueNumber;
                                }
                            }

                            busObject.ToXml(element, eArgs.ExportConfig.RootItem, 1);

                            if (busObject is IConditionalTemplatePrecomileObject)
                            {
                                if ((busObject as IConditionalTemplatePrecomileObject).TemplatePrecompileRequired)
                                    this.TemplatePrecompileRequired = true;
                            }
                            // A false result marks the run WITHERRORS, but the loop continues; the
                            // private XmlBuilder always returns true.
                            if (!this._XmlBuilder.InsertElement(element))
                                result = EnumFinishState.WITHERRORS;
                            // Pictures are taken only from non-deleted objects. A bare ISObject
                            // counts only when it is a product, and in that case catalogue numbers
                            // are ensured in ISObject first.
                            if (this.WithPictures)
                            {
                                ISObjectBase objBase = busObject as ISObjectBase;
                                if (objBase != null)
                                {
                                    if (!objBase.ISObject.IsDeleted)
                                        this.InsertPictureInfo(busObject);
                                }
                                else if (busObject is ISObject)
                                {
                                    ISObject objIS = (ISObject)busObject;
                                    if (!objIS.IsDeleted && objIS.IDISObjectType == (int)BusinessCore.enumISObjectType.ISOTproduct)
                                    {
                                        EnsureProductsCatNumInISObject();
                                        this.InsertPictureInfo(objIS);
                                    }
                                }
                            }
                            element = null;
                            // This is the last use of the item, after its element is inserted and
                            // its pictures are gathered.
                            dataReader.ClearItemFromMemory(i);
                        }
                        // Fires when i is a multiple of 256 ((i & 255) == 0, so 0, 256, 512 and so
                        // on) or when more than 0.5 s has passed since the last report. Items
                        // skipped by InsertedMode still report.
                        if (OnExport != null && ((i & 255) == 0 || DateTime.Now.Subtract(dtMark).TotalSeconds > 0.5))
                        {
                            args.Position = i;
                            OnExport(args);
                            // Returns at once, but the finally block still saves and transforms
                            // what was written so far.
                            if (args.Cancel)
                                return EnumFinishState.CANCELLED;
                            dtMark = DateTime.Now;
                        }

                    }
                    catch(Exception ex)
                    {
                        // Wraps any item failure with its position and identity. For example, item
                        // 5 with UniqueID A1 and CatNum X gives "ItemID 5, UniqueID: A1, CatNum:
                        // X: " followed by the inner message. Callers reach the original exception
                        // type only through InnerException.
                        string msg = "UniqueID: " + uid;
                        if (!string.IsNullOrEmpty(catNum))
                            msg = msg + ", CatNum: " + catNum;
                        if (!string.IsNullOrEmpty(msg))
                            msg = ", " + msg;
                        throw new Exception("ItemID " + i.ToString()+msg+": "+ex.Message, ex);
                    }
				}
                if (OnExport != null)
                {
                    // The final report uses Position equal to Count.
                    args.Position = dataReader.Count;
                    OnExport(args);
                }

			}
			catch(ESQLQueryForCollectionNotFound)
			{
				// This exception arrives here only from outside the per-item try, such as from
				// Count or Collection, because failures inside it are rewrapped as plain
				// Exception. For a selected export it counts as an empty result: init and progress
				// fire with zero and the result stays SUCCESS. Other readers rethrow.
				if (dataReader is SelectedReader)
				{
					if(OnInitExport != null)
						OnInitExport(new InitEventArgs(name, 0, dataReader.Collection));

					if(OnExport != null)
					{
						args.Position = 0;
						OnExport(args);
					}
				}
				else
					throw;
			}
			finally
			{
                // Runs on success, cancel and failure alike, so a partial file is still written.
                // Save disposes the private builder, which is why the field is cleared next.
                this._XmlBuilder.CloseRootElement();
                this._XmlBuilder.Save();
                this._OutputCount = _XmlBuilder.Count;
				_XmlBuilder = null;
                this._BusinessCore.ClearCollectionStore();
                // The transform reads and moves the saved file, so it must come after Save; an
                // empty XslTransformFile skips it.
                if (this._XslTransformFile != string.Empty)
                    this.TransformXml();
                this.BeforeExportXml -= new ChangeExchangeConfig(dataReader.ChangeExchangeConfig);
                this._BusinessCore.ClearColumnMappingTable();
            }
            return result;
        }

        /// <summary>
        /// Objects the writer counted directly under DATA; items skipped by InsertedMode are not
        /// counted.
        /// </summary>
        int _OutputCount;

        public int OutputCount {get{ return _OutputCount;}}

		/// <summary>
		/// used when data are exported from view and they are conditional and page cache is throw away..
		/// </summary>
		public EnumPictureInfoSource? PicturesExportMode
		{
			get;
			set;
		}
		
		/// <summary>
		/// Summary description for XmlBuilder.
		/// </summary>
		private class XmlBuilder : System.IDisposable, IXmlInshopDocumentWriter
		{
			private bool disposed = false;
			private bool _WriteStarted=false;
			/// <summary>
			/// Number of open elements: 0 before start and 1 once DATA is open, the level at which
			/// objects are counted.
			/// </summary>
			private Int32 _Depth=0;
			private Int32 _Count=0;
			/// <summary>
			/// Creates every element, and in buffered mode also holds the whole tree until Save.
			/// </summary>
			private XmlDataDocument _Data;
			private XmlWriter _Writer;
			/// <summary>
			/// The insertion point in buffered mode, moved down by InsertElementAsCurrent and back
			/// up by CloseElement.
			/// </summary>
			private XmlNode _CurrentNode;
			private string _FileName;
			private bool _WriteObjectsImmediately;
			/// <summary>
			/// Creates the builder for the specified output file.
			/// </summary>
			public XmlBuilder(string FileName, bool WriteObjectsImmediately)
			{
				this._Data = new XmlDataDocument();
				this._CurrentNode = this._Data;
				_FileName = FileName;
				_WriteObjectsImmediately = WriteObjectsImmediately;
				// In streaming mode the file writer is opened here, so the file exists from
				// construction and stays open until Save or Dispose closes it.
				if (_WriteObjectsImmediately)
					// this line creates the file immediately if writing to hdd
                    _Writer = new System.Xml.XmlTextWriter(FileName, System.Text.Encoding.UTF8);
			}

			public string FileName
			{
				get { return _FileName; }
			}

			private void ThrowDisposed()
			{
				throw new ObjectDisposedException("XmlBuilder(filename=" + this._FileName + ")");
			}
			private XmlAttribute CreateAttribute(string AttrName)
			{
				if (this.disposed) ThrowDisposed();
				return this._Data.CreateAttribute(AttrName);
			}

			/// <summary>
			/// Opens an element as the new parent. Streaming writes its start tag, its attributes
			/// and its children's markup, and leaves it open for CloseElement; buffered mode
			/// appends it and makes it current. A DATA element is refused with false once any
			/// element is open.
			/// </summary>
			private bool InsertElementAsCurrent(XmlElement Element)
			{
				this._WriteStarted=true;
				if (this.disposed) ThrowDisposed();
				// We can't have more than one DATA element
				if ((this._Depth > 0) && (Element.Name == "DATA"))
					return false;
				else
				{
					// count only objects 
					if (_Depth == 1 )
						_Count++;
					if(_WriteObjectsImmediately)
					{
						_Writer.WriteStartElement(Element.Name);
						foreach(XmlAttribute attr in Element.Attributes)
							_Writer.WriteAttributeString(attr.Name, attr.Value);
						foreach(XmlNode child in Element.ChildNodes)
							_Writer.WriteRaw(child.OuterXml);
                    }
					else
					{
						_CurrentNode.AppendChild(Element);
						_CurrentNode = Element;
					}
					this._Depth++;
					return true;
				}
			}

			/// <summary>
			/// Undoes one InsertElementAsCurrent; at depth 0 it changes nothing.
			/// </summary>
			private void CloseElement()
			{
				if (this.disposed) ThrowDisposed();
				if (_Depth > 0)
				{
					if(_WriteObjectsImmediately)
						_Writer.WriteEndElement();
					else
						_CurrentNode = _CurrentNode.ParentNode;
					_Depth--;
				}
			}

			/// <summary>
			/// Only the Dispose() path closes the writer and drops references; the finalizer path
			/// just marks the builder disposed. Any later call that checks the flag throws
			/// ObjectDisposedException.
			/// </summary>
			protected virtual void Dispose(bool disposing)
			{
				if (!this.disposed)
				{
					if (disposing)
					{
						if (_Writer != null)
							_Writer.Close();
						_Data = null;
						_Writer = null;
						_CurrentNode = null;
					}
				}
				disposed = true;
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			~XmlBuilder()
			{
				Dispose(false);
			}


			#region IXmlInshopDocumentWriter Members

			/// <summary>
			/// Creates an element node with the specified name and sets its internal created
			/// references to current document.
			/// </summary>
			public XmlElement CreateElement(string ElementName)
			{
				if (this.disposed) ThrowDisposed();
				return this._Data.CreateElement(ElementName);
			}

			/// <summary>
			/// Sets the internal data document attributes and prefix
			/// <code>
			///  stdmod - for exporting only checked changes and structure
			///  localness - for exporting non-checked changes and structure
			///  all - for exporting complete
			///  selected - for exporting selected items
			/// </code>
			/// </summary>
			public void StartWriteWithMode(bool isChange, bool isBind, bool AppliedFilter, string ISObjectTypeConfig, ExchConfig config)
			{
				// Starting again is a no-op once DATA is open. Change exports get bind_changes or
				// changes; full exports get bind when bound, otherwise changes with AppliedFilter
				// and all without it. Example: ExportAll, not bound, with AppliedFilter true,
				// gives Mode="changes".
				if (this._Depth > 0) return;

				XmlElement nData = this.CreateElement("DATA");
				XmlAttribute attr = this.CreateAttribute("Mode");
				if (isChange)
					attr.Value = (isBind) ? "bind_changes" : "changes";
				else
				{
				    if (AppliedFilter)
						attr.Value = (isBind) ? "bind" : "changes";
					else
						attr.Value = (isBind) ? "bind" : "all";
				}

				nData.Attributes.Append(attr);
				// _Depth is 0 at this point, so DATA cannot be refused and the result can be
				// ignored.
				this.InsertElementAsCurrent(nData);
			}


			/// <summary>
			/// Appends only the specified element keeping all the specified object reference it
			/// contains, to specified element. In other words inserts element to document
			/// </summary>
			public bool InsertElement(XmlElement Element)
			{
				// Adds an object as a leaf without changing the depth; with DATA open at depth 1
				// it is counted. Streaming mode writes its markup, followed by a line break,
				// straight to the file.
				_WriteStarted=true;
				if (this.disposed) ThrowDisposed();
				// count only new objects
				if (_Depth == 1 )
					_Count++;
				if(_WriteObjectsImmediately)
				{
					_Writer.WriteRaw(Element.OuterXml);
                    _Writer.WriteRaw("\r\n");
                }
				else
					_CurrentNode.AppendChild(Element);
				return true;
			}


            /// <summary>
            /// Closes an element node with the specified name, which was previously created
            /// </summary>
            public void CloseRootElement()
            {
                this.CloseElement();
            }

			/// <summary>
			/// This method should be called after finishing adding all nodes to the document
			/// and it should be disposed then
			/// </summary>
			public void Save()
			{
                // Streaming mode closes any elements still open and then the writer; buffered mode
                // writes the whole document to FileName. The builder is disposed afterwards even
                // if writing fails, so it cannot be reused.
                try
                {
                    if (_WriteObjectsImmediately)
                    {
                        while (_Depth > 0)
                        {
                            _Writer.WriteEndElement();
                            _Depth--;
                        }
                        _Writer.Close();
                    }
                    else
                    {
                        this._Data.Save(this._FileName);
                    }
                }
                finally
                {
                    Dispose();
                }
			}

			public int Count
			{
				get { return _Count; }
			}

			#endregion


		}
		/// <summary>
		/// Passed to OnInitExport. Count is the reader's item count, or 0 when a selected export
		/// found no collection.
		/// </summary>
		public class InitEventArgs:EventArgs
		{
			private int _Count;
			private string _Name;
			BasicCollection _Collection;

			public InitEventArgs(int count)
			{
				this._Count = count;
			}
			public InitEventArgs(string name, int count, BasicCollection Collection)
			{
				this._Name = name;
				this._Count = count;
				_Collection = Collection;
			}
			public int Count
			{
				get {return this._Count;}
			}
			public string Name
			{
				get{return this._Name;}
			}

			public BasicCollection collection
			{
				get { return _Collection; }
			}
		}

		/// <summary>
		/// Summary description for ExportConfigEventArgs.
		/// </summary>
		public class ExportConfigEventArgs:EventArgs
		{
			private ExchConfig _ExportConfig;
			/// <summary>
			/// The item position in the reader; it stays 0 when the args are built with the config
			/// alone, as for OnReadConfig.
			/// </summary>
			private Int32 _Index = 0;
			
			public ExportConfigEventArgs(ExchConfig configuration)
			{
				this._ExportConfig = configuration;
			}

			public ExportConfigEventArgs(ExchConfig configuration, Int32 index)
			{
				this._ExportConfig = configuration;
				this._Index = index;
			}

			/// <summary>
			/// Settable so that BeforeExportXml handlers can replace the config for the current
			/// object.
			/// </summary>
			public ExchConfig ExportConfig
			{
				get
				{
					return this._ExportConfig;
				}
				set
				{
					this._ExportConfig = value;
				}
			}

			public Int32 index
			{
				get{return this._Index;}
			}
		}
		/// <summary>
		/// ExportData reuses one instance for every OnExport call in a run. Position is the current
		/// item index, and a handler that sets Cancel makes ExportData return CANCELLED.
		/// </summary>
		public class ExportEventArgs:EventArgs
		{
			private int _Position;
			private bool _Cancel;
			public bool Cancel
			{
				get{return _Cancel;}
				set{_Cancel = value;}
			}
			public object Details { get; set; }

			public ExportEventArgs(int position)
			{
				_Position=position;
			}
			public int Position
			{
				get{return _Position;}
				set{_Position=value;}
			}
		}
		/// <summary>
		/// Handler type for OnReadConfig and BeforeExportXml; ExportData attaches the reader's
		/// ChangeExchangeConfig as one.
		/// </summary>
		public delegate void ChangeExchangeConfig(ExportConfigEventArgs args);
		public delegate void Export(ExportEventArgs args);
	    public delegate void InitExport(InitEventArgs args);
	}
}
