/*
 * Extends the change-item reader so business objects are fetched in batches instead of one lookup
 * per item. The first request for an index past the last loaded batch collects the following
 * external IDs, bounded by a length and a count limit, and passes them to a collection of the
 * reader's object type as string IN arguments. Each returned object is stored at its position in
 * the shared _objects cache. Items the batch did not return fall back to the base single lookup.
 * ReadObjectInfo must run first so that BaseObjectInfos and _objects are filled.
 */
using System;
using System.Collections.Generic;

using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.BusinessLayer.DynSql;
using System.Xml;
namespace Quaretix.InShop.DataExchange {
  public class BatchChangeItemReader : ChangeItemReader {
		#region Construct

    public BatchChangeItemReader(int IDISObjectType, BusinessCore core, XmlDocument document)
      : base(IDISObjectType, core, document) {
    }
    
    #endregion

    /// <summary>
    /// Batch limits: the running length adds each ID's length plus 3. With 10-character IDs a batch
    /// closes after 462 IDs (462 × 13 = 6006 &gt; 6000), while IDs of 3 characters or fewer hit the
    /// 1000-ID count first.
    /// </summary>
    private const int MAX_IDS_LENGTH = 6000;
    private const int MAX_IDS_COUNT = 1000;
    
    private BasicCollection _BatchCollection;
		private List<string> _ids = null;

    int _FirstIndex = -1;
    /// <summary>
    /// Highest index covered by the last batch; a request at or below it never starts a new batch.
    /// </summary>
    int _LastIndex = -1;
    
    public override BaseBusinessObject GetObject(int index) {
      EnsureIDsList();

			// A null slot at or below _LastIndex (not returned by its batch, or cleared by
			// ClearItemFromMemory) skips batching and goes straight to the single lookup below.
			if (_objects[index] == null && index > _LastIndex) {
        LoadBatchData(index);
      }
			if (_objects[index] == null)
				_objects[index] = base.GetObject(index);
      return _objects[index];
    }

    public override async System.Threading.Tasks.Task<BaseBusinessObject> GetObjectAsync(int index) {
      EnsureIDsList();

      if (_objects[index] == null && index > _LastIndex) {
        await LoadBatchDataAsync(index);
      }
      if (_objects[index] == null)
        _objects[index] = await base.GetObjectAsync(index);
      return _objects[index];
    }
		
		/// <summary>
		/// Snapshots the external IDs once, in BaseObjectInfos order, so _ids[i] lines up with
		/// _objects[i].
		/// </summary>
		private void EnsureIDsList() {
			if (_ids == null)
				FillIDsList();
		}

		private void FillIDsList() {
			_ids = new List<string>();
			foreach (BaseObjectInfo oinfo in BaseObjectInfos) {
				_ids.Add(oinfo.ExternalID);
			}
		}

    private void LoadBatchData(int index) {
      _FirstIndex = index;
      List<string> newIDList = new List<string>();
      Dictionary<string, int> uidsTable = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

      int length = 0;
      int count = 0;
      for (int x = index; x < _ids.Count; x++) {
				string uid = _ids[x];
        newIDList.Add(uid);
        count++;
				// Add throws on a repeated key, but the readers keep one info per lowercased ID,
				// so IDs here are already distinct case-insensitively.
				uidsTable.Add(uid, x);
        length += uid.Length + 3;

        if (length > MAX_IDS_LENGTH || count == MAX_IDS_COUNT) {
          _LastIndex = x;
          break;
        }
      }
      
      _BatchCollection = _BusinessCore.GetCollectionByISObjectType(_ISObjectType);
      _BatchCollection.DynamicSql.InStrArgs = newIDList.ToArray();

			// Each returned object is mapped back to its full-list position by UniqueID, ignoring
			// case. A UniqueID that is not in this batch makes the indexer throw
			// KeyNotFoundException.
			for (int x = 0; x < _BatchCollection.Count; x++) {
				ISObjectBase obj = _BatchCollection[x] as ISObjectBase;
				string uid = obj.UniqueID;
				int indexInFullCollection = uidsTable[uid];
				_objects[indexInFullCollection] = obj;
			}
		}

    private async System.Threading.Tasks.Task LoadBatchDataAsync(int index) {
      _FirstIndex = index;
			List<string> uidsInBatch = new List<string>();
			Dictionary<string, int> indexByUIDTable = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

			int len = 0;
			for (int i = index; i < _ids.Count; i++) {
				string uid = _ids[i];
				uidsInBatch.Add(uid);
				indexByUIDTable.Add(uid, i);
				len += uid.Length + 3;

        if (len > MAX_IDS_LENGTH || uidsInBatch.Count == MAX_IDS_COUNT) {
          _LastIndex = i;
          break;
        }
      }
      
      _BatchCollection = _BusinessCore.GetCollectionByISObjectType(_ISObjectType);
			_BatchCollection.DynamicSql.InStrArgs = uidsInBatch.ToArray();

			// Same mapping as LoadBatchData; the count is awaited again on every loop pass.
			for (int i = 0; i < await _BatchCollection.GetCountAsync(); i++) {
				ISObjectBase obj = await _BatchCollection.GetObjectAsync(i) as ISObjectBase;
				string uid = obj.UniqueID;
				int indexInFullCollection = indexByUIDTable[uid];
				_objects[indexInFullCollection] = obj;
			}
    }
    
  }
}
