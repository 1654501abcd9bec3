using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PelsaRix {
    /// <summary>
    /// Base for one sync queue. Subclasses supply ModelQueueOrdering, which sets the order record
    /// types are sent in, and UpdateTables.
    /// </summary>
    public abstract class SyncWorker : IDisposable {
        public class ApiResponse {
            public string RecordId { get; set; }
            public bool HasError { get; set; }

            /// <summary>
            /// A response that carries server updates does not count as successful here. Its sync
            /// is removed by UpdateRecordsThatNeedUpdating after the updates are applied, not by
            /// the success pass in SyncDirtyRecords.
            /// </summary>
            public bool WasSuccessful => !HasError && !Updates.Children().Any();
            /// <summary>
            /// True once Errors has any entries, even if HasError was never set.
            /// </summary>
            public bool WasRejected => Errors.Any();
            public JToken Errors { get; set; } = new JObject();
            public JToken Updates { get; set; } = new JObject();
            /// <summary>
            /// Defaults to true. Only the no-response paths set it to false, and RequeueFailedSyncs
            /// uses that to choose between requeuing and marking the sync failed.
            /// </summary>
            public bool ServerResponded { get; set; } = true;
        }

        public IApi Api { get; }
        protected IAsyncDb AsyncDb { get; }
        protected ILogPrinter Logger { get; }
        protected ModelRepositories ModelRepositories { get; }
        protected OrgSyncRepository SyncRepository { get; }
        protected AppStateHolder AppStateHolder { get; }
        protected SyncEngine SyncEngine { get; }
        protected string Id { get; }
        private bool isSyncing;

        protected SyncWorker(string id, IApi api, IAsyncDb db, ILogPrinter logger, ModelRepositories modelRepos, OrgSyncRepository syncRepository, SyncEngine syncEngine, AppStateHolder appStateHolder) {
            Id = id;
            Logger = logger;
            Api = api;
            AsyncDb = db;
            SyncEngine = syncEngine;
            ModelRepositories = modelRepos;
            SyncRepository = syncRepository;
            AppStateHolder = appStateHolder;
        }

        /// <summary>
        /// Never returns true. An "errors.code" of 426 throws AppOutOfDateException, which stops
        /// the whole sync run. Any other response returns false.
        /// </summary>
        protected virtual bool CheckAppOutOfDate(JObject response) {
            if (response != null && response["errors"] != null && response["errors"].Any() &&
                response.SelectToken("errors.code") != null && response.SelectToken("errors").Value<int>("code") == 426) {
                Console.WriteLine("WARNING: App out of date!");
                throw new AppOutOfDateException();
            }
            return false;
        }

        public virtual void Dispose() {
            Api?.Dispose();
        }
        /// <summary>
        /// Handle necessary action to take for failed syncs:
        /// If we failed to create a record, the local copy is deleted.
        /// If we failed to delete or update a record, the record is re-copied from the server
        /// to overwrite the local version.
        /// Every failed sync is reported to the sync engine.
        /// </summary>
        /// <param name="syncs"></param>
        /// <returns>the list of sync ids that were resolved</returns>
        public virtual async Task<IList<string>> ResolveFailedSyncs(IEnumerable<Sync> syncs) {
            // Every failed sync is reported to SyncEngine whether or not it was resolved. Syncs
            // whose action is not Create, Update or Delete are only reported.
            var count = syncs.Count();
            Console.WriteLine($"Resolving {count} failed syncs");
            var resolvedSyncIds = new List<string>();

            foreach (var failedSync in syncs) {
                // A failed create removes the local record, and the sync always counts as
                // resolved.
                if (failedSync.Action == "Create") {
                    // if we failed to create a record, we delete the local copy
                    // since it no longer matches the server
                    await ModelRepositories.DeleteById(failedSync.RecordType, failedSync.RecordId);
                    resolvedSyncIds.Add(failedSync.Id);
                }
                else if (failedSync.Action == "Delete" || failedSync.Action == "Update") {
                    // re-copy the record from the server to overwrite the local version
                    var rec = await Api.Get(failedSync.RecordType, failedSync.RecordId);
                    // If the server returns no copy, the sync is not resolved and stays in the
                    // queue. It is still reported below.
                    if (rec != null) {
                        await ModelRepositories.Insert(failedSync.RecordType, rec);
                        resolvedSyncIds.Add(failedSync.Id);
                    }
                }
                SyncEngine.SetSyncError(this.Id, failedSync);
            }
            Console.WriteLine($"Resolved: {resolvedSyncIds.Count():N0}");
            return resolvedSyncIds;
        }
        /// <summary>
        /// Handles pruning unnecessary syncs that are stored up in the queue.
        /// 
        /// The below code handles:
        ///  - Updates to records that are queued for deletion
        ///  - CREATES AND DELETES OR DELETES AND CREATES
        ///  - CREATE and UPDATE OR UPDATE, CREATE
        ///  - UPDATE, DELETE OR DELETE, UPDATE
        ///  - repeated UPDATES
        /// </summary>
        /// <param name="syncRecords"></param>
        /// <returns>the ids of the syncs that can be removed</returns>
        public virtual IList<string> FindUnnecessarySyncs(IEnumerable<Sync> syncRecords) {
            // Works per record, keyed by record type and then record id. For example, Create,
            // Update, Update on one record removes both updates. Create plus Delete removes all
            // three syncs, so the record never reaches the server. Update, Update, Update keeps
            // only the first update.
            var syncIdsToRemove = new List<string>();

            foreach (var syncTypeGroup in syncRecords.GroupBy((s) => s.RecordType)) {
                foreach (var syncActionsForARecordGroup in syncTypeGroup.GroupBy((s) => s.RecordId)) {
                    var syncActionList = syncActionsForARecordGroup.Select((r) => r.Action);
                    // CREATE AND DELETES OR DELETES AND CREATES
                    if (syncActionList.Contains("Create") && syncActionList.Contains("Delete")) {
                        // A record created and deleted while offline has nothing to tell the
                        // server, so every sync for it is dropped, including any updates.
                        syncIdsToRemove.AddRange(syncActionsForARecordGroup.Select((s) => s.Id).ToList());
                    }
                    // DELETES AND UPDATES
                    // (removing updates for records that have a queued up deletion)
                    else if (syncActionList.Contains("Delete")) {
                        // Only the delete is kept. The updates would be lost once the record is
                        // deleted anyway.
                        syncIdsToRemove.AddRange(syncActionsForARecordGroup.Where((s) => s.Action != "Delete").Select((s) => s.Id).ToList());
                    }
                    // CREATE AND UPDATE PAIRS
                    // (an update on a record that is still queued for creation is treated
                    // like the create itself)
                    else if (syncActionList.Contains("Create")) {
                        // The create sends the whole current local record, so later updates are
                        // already covered by it.
                        syncIdsToRemove.AddRange(syncActionsForARecordGroup.Where((s) => s.Action != "Create").Select((s) => s.Id).ToList());
                    }
                    // UPDATE AND LATER UPDATES
                    else if (syncActionList.Contains("Update")) {
                        // The group has only updates, so the first one in queue order is kept.
                        // Each update sends the current local record, so a single one is enough.
                        syncIdsToRemove.AddRange(syncActionsForARecordGroup.Select((s) => s.Id).Skip(1));
                    }

                    // Notify us if we're polluting the queue with a large number of duplicate records
                    var groupOfSyncsNotMarkedForRemoval = syncActionsForARecordGroup.Where((s) => !syncIdsToRemove.Contains(s.Id));
                    // More than one sync left means the group held duplicate actions that none of
                    // the branches above collapsed, such as two deletes or two creates.
                    if (groupOfSyncsNotMarkedForRemoval.Count() > 1) {
                        Logger.Print($"WARNING: Duplicate {syncTypeGroup.Key} syncs detected. Action: {groupOfSyncsNotMarkedForRemoval.First().Action}");
                    }
                    // we're keeping the 1st sync record and removing all other syncs with that record id
                    // ie we're making sure we don't duplicate any syncs when we perform the action remaining in the queue.
                    syncIdsToRemove.AddRange(
                        groupOfSyncsNotMarkedForRemoval
                        .Select((s) => s.Id).Skip(1));
                }
            }
            return syncIdsToRemove;
        }

        /// <summary>
        /// Returns null for an empty list. SyncAllRecordsOfType only calls this after checking the
        /// list is not empty.
        /// </summary>
        public virtual async Task<IEnumerable<ApiResponse>> PostRecords<T>(SyncInfo syncInfo, IEnumerable<T> records) where T : IRecordType {
            if (!records.Any()) {
                return null;
            }
            IEnumerable<ApiResponse> responses;
            // A batch post gets one response for all records. Errors and updates in it are keyed
            // by record id.
            if (syncInfo.AllowsBatchCreate) {
                var resp = await Api.PostMany(syncInfo.RecordType, records);
                // if the server responded, map its errors and updates back to each record
                if (resp != null) {
                    responses = ParseResponses(records.Select((rec) => rec.Id), resp);
                }
                else {
                    // no response: mark every record as failed without a server response
                    responses = records.Select((record) => new ApiResponse {
                        HasError = true,
                        ServerResponded = false,
                        RecordId = record.Id
                    }).ToList();
                }

            }
            else {
                // Without batch create, each record is posted on its own and all posts run at the
                // same time. A null reply becomes an error with ServerResponded false, so the sync
                // is requeued rather than resolved.
                responses = await Task.WhenAll(records.Select((record) => {
                    return Task.Run(() => {
                        return Api.Post(syncInfo.RecordType, record).ContinueWith((task) => {
                            var parsedResponse = ParseResponse(record.Id, task.Result);
                            // no response from the server: mark the record as failed
                            if (parsedResponse == null) {
                                return new ApiResponse { HasError = true, ServerResponded = false, RecordId = record.Id };
                            }
                            return parsedResponse;
                        });
                    });
                }));
            }
            // Only records without an error are deleted locally. A record with server updates also
            // counts here, so it may be gone before UpdateRecordsThatNeedUpdating looks it up.
            if (syncInfo.DeleteAfterSync) {
                // Lets be sure to remove the records from our local db so no weird things happen
                var idsToDelete = responses.Where(r => !r.HasError).Select(r => r.RecordId);
                await ModelRepositories.DeleteAllById(syncInfo.RecordType, idsToDelete);
            }
            return responses;
        }
        /// <summary>
        /// Same shape as the non-batch post: one parallel request per record. Returns null for an
        /// empty list.
        /// </summary>
        public virtual async Task<IEnumerable<ApiResponse>> PutRecords<T>(SyncInfo syncInfo, IEnumerable<T> records) where T : IRecordType {
            if (!records.Any()) {
                return null;
            }
            return await Task.WhenAll(records.Select((record) => {
                return Task.Run(() => {
                    return Api.Put(syncInfo.RecordType, record).ContinueWith((task) => {
                        var parsedResponse = ParseResponse(record.Id, task.Result);
                        // no response from the server: mark the record as failed
                        if (parsedResponse == null) {
                            return new ApiResponse { HasError = true, ServerResponded = false, RecordId = record.Id };
                        }
                        return parsedResponse;
                    });
                });
            }));
        }
        /// <summary>
        /// Sends a delete request for each record id. Organizations are deleted through their memberships.
        /// </summary>
        /// <param name="syncInfo"></param>
        /// <param name="recordIds"></param>
        /// <returns></returns>
        public virtual async Task<IList<ApiResponse>> DeleteRecords(SyncInfo syncInfo, IEnumerable<string> recordIds) {
            if (!recordIds.Any()) {
                return null;
            }
            // Organizations are removed by deleting a Membership. The caller passes
            // DependentRecordId when it is set, so the id sent is usually the dependent one.
            string typeToDelete = syncInfo.RecordType;
            if (syncInfo.RecordType == "Organization") {
                typeToDelete = "Membership";
            }
            // The response keeps the id it was called with, which is DependentRecordId ??
            // RecordId. SyncDirtyRecords matches successes on that same expression.
            return await Task.WhenAll(recordIds.Select((string recordId) => {
                return Task.Run(() => {
                    return Api.Delete(typeToDelete, recordId).ContinueWith((task) => {
                        var response = ParseResponse(recordId, task.Result);
                        // no response from the server: mark the record as failed
                        if (response == null) {
                            return new ApiResponse { HasError = true, ServerResponded = false, RecordId = recordId };
                        }
                        return response;
                    });
                });
            }));
        }
        /// <summary>
        /// Parses the server response and maps errors back to the records they are correlated with.
        /// 
        /// The ONLY way we can link a server error to a particular sync is by the record id, so we need to keep track of them, all through the syncing process
        /// </summary>
        /// <param name="recordIds"></param>
        /// <param name="responsesToken"></param>
        /// <returns></returns>
        private IList<ApiResponse> ParseResponses(IEnumerable<string> recordIds, JObject responsesToken) {
            // Throws before any parsing if the server reports the app is out of date.
            CheckAppOutOfDate(responsesToken);
            // Every posted id gets a response, even one the server does not mention. An
            // unmentioned id counts as successful.
            var responses = recordIds.Select((id) => new ApiResponse { RecordId = id }).ToList();
            if (responsesToken != null) {
                if (responsesToken["errors"] != null) {
                    // Error property names are record ids. Names that match none of the posted ids
                    // are ignored.
                    foreach (JProperty error in responsesToken["errors"].Children()) {
                        // connect errors with their respective syncs
                        ApiResponse response = responses.FirstOrDefault((r) => r.RecordId == error.Name);
                        if (response != null) {
                            response.HasError = true;
                            response.Errors = error.Value;
                        }
                    }
                }
                if (responsesToken["updates"] != null) {
                    foreach (JProperty update in responsesToken["updates"].Children()) {
                        ApiResponse response = responses.FirstOrDefault((r) => r.RecordId == update.Name);
                        if (response != null) {
                            response.Updates = update.Value;
                        }
                    }
                }
            }
            return responses;
        }
        /// <summary>
        /// Like the above, but for the response to a single record
        /// </summary>
        /// <param name="recordId"></param>
        /// <param name="responseToken"></param>
        /// <returns>null if the server didn't respond</returns>
        private ApiResponse ParseResponse(string recordId, JObject responseToken) {
            // Throws before parsing if the server reports the app is out of date.
            CheckAppOutOfDate(responseToken);
            var response = new ApiResponse { RecordId = recordId };
            if (responseToken != null) {
                // An empty errors object or array does not count as an error.
                if (responseToken["errors"] != null && responseToken["errors"].Count() > 0) {
                    response.HasError = true;
                    response.Errors = responseToken["errors"];
                }
                if (responseToken["updates"] != null && responseToken["updates"].Children().Any()) {
                    response.Updates = responseToken["updates"];
                }
                return response;
            }
            // A null reply means the server did not respond. Callers turn this into a failed
            // response with ServerResponded false.
            return null;
        }
        /// <summary>
        /// For the given record type, perform all the dirty records synced
        /// our api calls are matched to Create (newly created records locally), Delete (newly deleted records locally), Update (existing records that are updated)
        /// </summary>
        /// <param name="syncs"></param>
        /// <param name="syncInfo">Sync info.</param>
        /// <returns>A list of json responses mapped with their record ids</returns>
        private async Task<IList<ApiResponse>> SyncAllRecordsOfType(IEnumerable<Sync> syncs, SyncInfo syncInfo) {
            var responses = new List<ApiResponse>();
            var recordsToSync = syncs.Where((sync) => sync.RecordType == syncInfo.RecordType);
            if (!recordsToSync.Any()) {
                return responses;
            }
            // Syncs are grouped by action, so all creates, updates and deletes of one type each go
            // out as one set of calls.
            foreach (var syncsByAction in recordsToSync.GroupBy((s) => s.Action)) {
                if (syncsByAction.Key == "Delete") {
                    // Deletes send ids only, because the local record may already be gone.
                    var deleteResponses = await DeleteRecords(syncInfo, syncsByAction.Select(s => s.DependentRecordId ?? s.RecordId));
                    responses.AddRange(deleteResponses);
                }
                else {
                    // find all records necessary to sync, so records with the same action are sent together
                    var recordsToQueueForSyncing = await ModelRepositories.FindAllById(syncInfo.RecordType,
                      syncsByAction.Select((r) => r.RecordId).Distinct());
                    // A group whose records are all missing sends nothing, but its syncs still
                    // reach the not-found handling below.
                    if (recordsToQueueForSyncing.Any()) {
                        if (syncsByAction.Key == "Create") {
                            var responsesFromServer = await PostRecords(syncInfo, recordsToQueueForSyncing);
                            responses.AddRange(responsesFromServer);
                        }
                        else if (syncsByAction.Key == "Update") {
                            var responsesFromServer = await PutRecords(syncInfo, recordsToQueueForSyncing);
                            responses.AddRange(responsesFromServer);
                        }
                    }
                    // report syncs whose record can't be found
                    var idsRecordsThatWereNotFound = syncsByAction.Select((s) => s.RecordId).Except(recordsToQueueForSyncing.Select((r) => r.Id));
                    if (idsRecordsThatWereNotFound.Any()) {
                        Console.WriteLine($"ERROR: Could not find {syncInfo.RecordType} with ids: [{string.Join(", ", idsRecordsThatWereNotFound)}]");
                        // These responses have no error and no updates, so WasSuccessful treats
                        // them as successful and the syncs for missing records are removed from
                        // the queue.
                        responses.AddRange(idsRecordsThatWereNotFound.Select((id) => new ApiResponse { RecordId = id }));
                    }
                }
            }

            return responses;
        }
        /// <summary>
        /// Handles Api responses that failed:
        /// if the server responded, the sync is marked as failed so it can be resolved;
        /// if the server didn't respond, a copy of the sync is queued again.
        /// </summary>
        /// <returns>The ids of the syncs that were queued again, which the copies replace</returns>
        private async Task<IList<string>> RequeueFailedSyncs(IEnumerable<Sync> syncs, IEnumerable<ApiResponse> responses) {
            var requeuedSyncs = new List<Sync>();
            var requeuedSyncIds = new List<string>();
            
            // Looks up the sync by RecordId. For deletes, the response id may be a
            // DependentRecordId instead, and then no sync matches.
            foreach (var syncFromAPIResult in responses.Where(r => r.HasError)) {
                // Fetch the Sync that belongs to the failed record
                Sync syncToRequeue = syncs.FirstOrDefault(s => s.RecordId == syncFromAPIResult.RecordId);
                if (syncToRequeue != null) {
                  // Setting Failed on the in-memory sync is what lets ResolveFailedSyncs pick it
                  // up. SyncDirtyRecords must therefore call this first.
                  if (syncFromAPIResult.ServerResponded) {
                    // mark it as failed so it gets resolved against the server's copy
                    syncToRequeue.FailureMessage = syncFromAPIResult.Errors;
                    syncToRequeue.Failed = true;
                  } else {
                    // If the server doesn't respond, requeue an exact copy of the sync we just attempted
                    var requeuedSync = new Sync {
                      Action = syncToRequeue.Action,
                      DependentRecordId = syncToRequeue.DependentRecordId,
                      Failed = false,
                      RecordId = syncToRequeue.RecordId,
                      RecordType = syncToRequeue.RecordType
                    };
                    requeuedSyncs.Add(requeuedSync);
                    requeuedSyncIds.Add(syncToRequeue.Id);
                  }
                }
            }
            await SyncRepository.InsertOrReplaceAll(requeuedSyncs);
            return requeuedSyncIds;
        }

        /// <summary>
        /// Handle updates sent back by the server (such as a primary key for a record)
        /// </summary>
        /// <param name="syncs"></param>
        /// <param name="responses"></param>
        /// <returns></returns>
        private async Task<IEnumerable<string>> UpdateRecordsThatNeedUpdating(IEnumerable<Sync> syncs, IEnumerable<ApiResponse> responses) {
            var successfulSyncIds = new List<string>();
            var updateResponses = responses.Where((r) => r.Updates.Children().Any());

            // Updates are applied one response at a time, and each response's properties one at a
            // time.
            using (IEnumerator<ApiResponse> updateResponseEnumerator = updateResponses.GetEnumerator()) {
                while (updateResponseEnumerator.MoveNext()) {
                    ApiResponse updateResponse = updateResponseEnumerator.Current;
                    // The response id is the one the request was sent with: DependentRecordId ??
                    // RecordId, as the success pass in SyncDirtyRecords matches it.
                    Sync associatedSyncRecord = syncs.FirstOrDefault((s) => (s.DependentRecordId ?? s.RecordId) == updateResponse.RecordId);
                    // re-query by id to work on the current copy of the record
                    var associatedRecord = await ModelRepositories.FindById(associatedSyncRecord.RecordType, associatedSyncRecord.RecordId);
                    if (associatedRecord == null) {
                        Console.WriteLine($"ERROR: Failed to find {associatedSyncRecord.RecordType} with Id {associatedSyncRecord.RecordId}. Unable to update record.");
                    }
                    else {
                        // iterate over all record level updates
                        foreach (JToken propertyValuePair in updateResponse.Updates) {
                            JProperty property = (JProperty)propertyValuePair;
                            // use reflection to find the entity type and set the updated property on the record
                            var typeName = $"{this.GetType().Namespace}.{associatedSyncRecord.RecordType}";
                            var type = Type.GetType(typeName);
                            if (type == null) {
                                Console.WriteLine($"ERROR: Could not find type for {typeName}");
                                continue;
                            }
                            // Server property names are converted to PascalCase to match C#
                            // property names. Properties that are missing or read-only are logged
                            // and skipped.
                            var pascalName = property.Name.ToPascalCase();
                            var propertyInfo = type.GetProperty(pascalName);
                            if (propertyInfo == null) {
                                Console.WriteLine($"ERROR: Could not find property {pascalName} on type {type}");
                                continue;
                            }
                            var value = property.Value.ToObject(propertyInfo.PropertyType);
                            if (!propertyInfo.CanWrite) {
                                Console.WriteLine($"ERROR: Cannot write to property {propertyInfo.Name} of type {type}");
                                continue;
                            }
                            propertyInfo.SetValue(associatedRecord, value);
                            // The record is saved after each property, so a later failure still
                            // leaves the earlier properties stored.
                            await ModelRepositories.Insert(associatedSyncRecord.RecordType, associatedRecord);
                        }
                    }
                    // The sync is reported as done even if the record was missing or some
                    // properties were skipped.
                    successfulSyncIds.Add(associatedSyncRecord.Id);
                }
            }
            return successfulSyncIds;
        }

        /// <summary>
        /// Removes unnecessary syncs from the sync repository and returns the remaining syncs
        /// </summary>
        private async Task<IEnumerable<Sync>> PruneUnnecessarySyncs(IEnumerable<Sync> syncs) {
            // Pruned syncs are deleted from storage before anything is sent, so they will not come
            // back if this run fails later.
            var syncsToRemove = FindUnnecessarySyncs(syncs);
            var count = syncsToRemove.ToList().Count();
            Console.WriteLine($"Pruning {count} unnecessary syncs");
            await SyncRepository.DeleteAllById(syncsToRemove);
            // The pruned list is returned so callers work only on the syncs that remain.
            return syncs.Where((s) => !syncsToRemove.Contains(s.Id));
        }

        /// <summary>
        /// Syncs the dirty records with the server
        /// 
        /// This method iterates over the sync records in the order specified by subclasses
        /// (ModelQueueOrdering), so records that others depend on can be synced first.
        /// </summary>
        public virtual async Task<bool> SyncDirtyRecords() {
            // A run already in progress makes this call return true straight away without syncing.
            if (isSyncing) {
                return true;
            }
            isSyncing = true;
            try {
                var syncs = await SyncRepository.FindAll();
                var syncCount = syncs.Count();
                var responses = new List<ApiResponse>();

                // Pruning must come before sending, or redundant requests would go to the server.
                syncs = await PruneUnnecessarySyncs(syncs);
                // Record types are sent in the order the subclass gives, so records that others depend
                // on go first.
                foreach (var syncInfo in ModelQueueOrdering) {
                    var newResponses = await SyncAllRecordsOfType(syncs, syncInfo);
                    responses.AddRange(newResponses);
                }
                // First, get all synced records that are successful. Successful includes syncRecords which are deletions to be synced. (ie we can remove those unnecessary sync records because we've already synced the delete with the api)
                var successfulResponses = responses.Where((r) => r.WasSuccessful).ToList();
                // Successes are matched on DependentRecordId ?? RecordId, the same id DeleteRecords
                // sends.
                var syncIdsToRemove = syncs
                  .Where((s) => successfulResponses.Select((r) => r.RecordId).Contains(s.DependentRecordId ?? s.RecordId))
                  .Select((s) => s.Id).ToList();
                // Next, we need to ensure we handle failed requests by requeuing the appropriate syncs
                syncIdsToRemove.AddRange((await RequeueFailedSyncs(syncs, responses)));
                // Resolve any failed syncs by deleting the local record or overwriting it with the server's copy
                syncIdsToRemove.AddRange((await ResolveFailedSyncs(syncs.Where((s) => s.Failed))));
                // Perform any sync updates that don't result in new syncs, like updating records with a primary key after a create / update / delete operation
                syncIdsToRemove.AddRange((await UpdateRecordsThatNeedUpdating(syncs, responses)));

                // Erase any unneccessary syncs.
                await SyncRepository.DeleteAllById(syncIdsToRemove);

                // True only when every sync left after pruning was removed in this run.
                return syncIdsToRemove.Count == syncs.Count();
            }
            finally {
                // Reset on every exit, so a run that throws does not block later runs.
                isSyncing = false;
            }
        }

        public abstract Task<bool> UpdateTables(JObject data);
        public abstract IEnumerable<SyncInfo> ModelQueueOrdering { get; }

    }
}
