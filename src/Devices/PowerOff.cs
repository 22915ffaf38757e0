/*
 * Saves every unsaved production record to disk when power is cut, and later removes or recovers
 * that save. StartEmergencySave pauses storing, stops the line and runs StoreEmergencySnapshot on
 * a background task; that method writes one JSON snapshot of the pending queues, the writer's
 * in-flight lists and the unchecked cripto IDs into LostData/EmergencyPowerOff. State is shared
 * under stateLock and moves Idle → Saving → SavedWaitingForSignalReset or
 * SavedWaitingForNormalSave → FinalizingNormalSave → Idle, with SaveError on failure.
 * RecoverAfterPowerOff records the power-return signal, and TryFinishAfterNormalSave deletes the
 * snapshot once the normal write has drained. At startup a caller lists the snapshot files, then
 * restores each one into LostData files through RestoreStartupSnapshot or deletes it through
 * DiscardStartupSnapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Collate;
using Common;
using DB_SQL;

namespace Devices {
    public class PowerOff {
        /// <summary>
        /// Guards state, isSignalResetReceived and emergencyFileNames, which the caller's thread
        /// and the save and delete tasks all touch.
        /// </summary>
        private readonly object stateLock = new();
        /// <summary>
        /// Snapshot paths that DeleteEmergencySnapshot removes once the normal save is confirmed.
        /// StoreEmergencySnapshot replaces the whole list with its single new file.
        /// RestoreStartupSnapshot appends to it and skips duplicates.
        /// </summary>
        private readonly List<string> emergencyFileNames = [];
        private readonly MainParameters mParam;            // Глобальные параметры приложения
        private readonly ItemsOperation_Class mItemsOperation;
        private readonly DB_SQL_Class mSql;               // Подключение к базе данных
        private PowerOffState state = PowerOffState.Idle;
        /// <summary>
        /// Set by RecoverAfterPowerOff even while Saving, so that StoreEmergencySnapshot can go
        /// straight to SavedWaitingForNormalSave. Cleared by each StartEmergencySave.
        /// </summary>
        private bool isSignalResetReceived;

        public PowerOffState State { get { lock(stateLock) return state; } }            // Текущее состояние записи при отключении питания.
        /// <summary>
        /// True in every state except Idle, SaveError included.
        /// </summary>
        public bool IsActive => State != PowerOffState.Idle;             // Признак активной аварийной записи.
        /// <summary>
        /// Replaced on each accepted StartEmergencySave. Its result carries the snapshot path or
        /// the error text.
        /// </summary>
        public Task<PowerOffSaveResult> EmergencySaveTask { get; private set; }          // Задача аварийной записи данных.
        /// <summary>
        /// Replaced each time TryFinishAfterNormalSave starts a deletion. IsSaved in its result
        /// means the files were deleted.
        /// </summary>
        public Task<PowerOffSaveResult> NormalSaveCompletionTask { get; private set; }   // Задача штатной записи данных.

        /// <summary>
        /// Создает контроллер записи при отключении питания.
        /// </summary>
        /// <param name="param">Глобальные параметры приложения.</param>
        /// <param name="itemsOperation">Процесс записи данных линии.</param>
        /// <param name="sql">Подключение к базе данных линии.</param>
        public PowerOff(MainParameters param, ItemsOperation_Class itemsOperation, DB_SQL_Class sql) {
            this.mParam = param;
            this.mItemsOperation = itemsOperation;
            this.mSql = sql;
        }

        /// <summary>
        /// Возвращает аварийные файлы для проверки на старте линии.
        /// </summary>
        /// <returns>Список полных путей к аварийным файлам.</returns>
        public List<string> GetStartupSnapshotFiles() {
            // Lists only completed snapshots. An absent folder yields an empty list. Names begin
            // with the save timestamp, so sorting by path puts older snapshots first.
            string filesDirectory = Path.Combine(mParam.InitDirectory, "LostData", "EmergencyPowerOff");
            return !Directory.Exists(filesDirectory)
                ? []
                : Directory
                    .GetFiles(filesDirectory, "PowerOff_*.json")
                    .OrderBy(item => item)
                    .ToList();
        }

        /// <summary>
        /// Возвращает аварийные TMP-файлы, которые не были завершены.
        /// </summary>
        /// <returns>Список полных путей к неполным аварийным файлам.</returns>
        public List<string> GetIncompleteSnapshotFiles() {
            // A .json.tmp file remains when a save stopped before File.Move. ReadStartupSnapshot
            // and DiscardStartupSnapshot reject these because their extension is not .json.
            string filesDirectory = Path.Combine(mParam.InitDirectory, "LostData", "EmergencyPowerOff");
            return !Directory.Exists(filesDirectory)
                ? []
                : Directory
                    .GetFiles(filesDirectory, "PowerOff_*.json.tmp")
                    .OrderBy(item => item)
                    .ToList();
        }

        /// <summary>
        /// Считывает аварийный файл без восстановления данных.
        /// </summary>
        /// <param name="fileName">Полный путь к аварийному файлу.</param>
        /// <param name="error">Текст ошибки чтения файла.</param>
        /// <returns>Прочитанный снимок или null, если файл не удалось открыть.</returns>
        public PowerOffEmergencySnapshot ReadStartupSnapshot(string fileName, out string error) {
            // Stays empty on success. On failure it holds the exception message and the method
            // returns null without throwing.
            error = "";
            try {
                // The path must lie inside the emergency folder and have the snapshot name shape
                // before anything is read.
                if (!IsEmergencySnapshotFile(fileName)) {
                    throw new InvalidDataException("Указан недопустимый файл аварийного сохранения.");
                }
                string content = File.ReadAllText(fileName);
                // IncludeFields matches the options used when writing, so public fields round-trip
                // as well as properties.
                var options = new JsonSerializerOptions {
                    IncludeFields = true
                };
                PowerOffEmergencySnapshot snapshot = JsonSerializer.Deserialize<PowerOffEmergencySnapshot>(content, options);
                // Only FormatVersion 1 is accepted. A file holding the JSON literal null
                // deserializes to null and is rejected here.
                if (snapshot == null || snapshot.FormatVersion != 1) {
                    throw new InvalidDataException("Файл аварийного сохранения пуст или имеет неподдерживаемый формат.");
                }
                return snapshot;
            } catch(Exception ex) {
                error = ex.Message;
                Logging.LogCatch(mParam, ex, "PowerOff ReadStartupSnapshot");
                return null;
            }
        }

        /// <summary>
        /// Переносит аварийные записи в LostData и переводит линию в режим ожидания штатного сохранения.
        /// </summary>
        /// <param name="fileName">Полный путь к выбранному аварийному файлу.</param>
        /// <returns>Результат подготовки сохраненных данных к штатной записи.</returns>
        public PowerOffRecoveryResult RestoreStartupSnapshot(string fileName) {
            // Turns one snapshot into ordinary LostData files. Any failure leaves IsRecovered
            // false and does not change state.
            PowerOffRecoveryResult recoveryResult = new() {
                FileName = fileName
            };
            try {
                // On a read failure the read error is copied into the result and nothing is
                // written.
                PowerOffEmergencySnapshot snapshot = ReadStartupSnapshot(fileName, out string snapshotError);
                if (snapshot == null) {
                    recoveryResult.Error = snapshotError;
                    return recoveryResult;
                }
                if (mSql == null) {
                    throw new InvalidOperationException("Нет подключения к БД для восстановления аварийных данных.");
                }
                // MeasureCount is the key used to ask the database which in-flight result and
                // reject packets were already written.
                List<int> snapshotMeasureCounts = snapshot.WritingResults
                    .Select(item => item.MeasureCount)
                    .Concat(snapshot.WritingRejects.Select(item => item.MeasureCount))
                    .ToList();
                // A non-positive count cannot be matched in the database, so the whole restore
                // stops instead of guessing.
                if (snapshotMeasureCounts.Any(item => item <= 0)) {
                    throw new InvalidDataException("В аварийном файле найден пакет без MeasureCount; его нельзя безопасно проверить в БД.");
                }
                HashSet<int> storedMeasureCounts = mSql.GetStoredMeasureCounts(
                    snapshot.LineId,
                    snapshot.OrderId,
                    snapshotMeasureCounts);
                // A null set is treated as a failed query, not as "nothing stored".
                if (storedMeasureCounts == null) {
                    throw new InvalidOperationException("Не удалось проверить в БД данные аварийного SQL-пакета.");
                }
                // Queued items were never taken by a writer, so all of them go to LostData.
                var resultsToStore = snapshot.ResultsToStore
                    .Select(item => item.Copy())
                    .ToList();
                var rejectsToStore = snapshot.RejectsToStore
                    .Select(item => item.Copy())
                    .ToList();
                // Example: in-flight counts 10, 11, 12 with 10 and 11 already in the database give
                // AlreadyStoredCount 2, and only packet 12 is appended to resultsToStore.
                foreach (Results writingResult in snapshot.WritingResults) {
                    if (storedMeasureCounts.Contains(writingResult.MeasureCount)) {
                        recoveryResult.AlreadyStoredCount++;
                    } else {
                        resultsToStore.Add(writingResult.Copy());
                    }
                }
                foreach (Rejecting writingReject in snapshot.WritingRejects) {
                    if (storedMeasureCounts.Contains(writingReject.MeasureCount)) {
                        recoveryResult.AlreadyStoredCount++;
                    } else {
                        rejectsToStore.Add(writingReject.Copy());
                    }
                }
                // Boxes, box codes and pallets have no database check; their in-flight items are
                // always appended after the queued ones.
                var boxesToStore = snapshot.BoxesToStore
                    .Select(item => item.Copy())
                    .ToList();
                boxesToStore.AddRange(snapshot.WritingBoxes.Select(item => item.Copy()));
                var boxCodesToStore = snapshot.BoxCodesToStore
                    .Select(item => item.Copy())
                    .ToList();
                boxCodesToStore.AddRange(snapshot.WritingBoxCodes.Select(item => item.Copy()));
                var pallettesToStore = snapshot.PallettesToStore
                    .Select(item => item.Copy())
                    .ToList();
                pallettesToStore.AddRange(snapshot.WritingPallettes.Select(item => item.Copy()));
                // IDs are filtered to positive values and deduplicated again on the data read from
                // the file.
                var itemCriptoIdsToRelease = snapshot.FreeItemCriptoIds
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();
                var boxCriptoIdsToRelease = snapshot.FreeBoxCriptoIds
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();

                // Each non-empty list becomes its own file. If a later write throws, files written
                // earlier stay on disk while the result reports the error.
                StoreRecoveredList("Result", resultsToStore);
                StoreRecoveredList("Reject", rejectsToStore);
                StoreRecoveredList("ResBoxes", boxesToStore);
                StoreRecoveredList("ResBoxCodes", boxCodesToStore);
                StoreRecoveredList("ResPalletts", pallettesToStore);
                StoreRecoveredCriptoReserve(snapshot, itemCriptoIdsToRelease, boxCriptoIdsToRelease);
                // Counts everything handed to LostData, cripto IDs included. Example: 3 results, 1
                // box and 5 item IDs give 9.
                recoveryResult.RestoredCount = resultsToStore.Count
                    + rejectsToStore.Count
                    + boxesToStore.Count
                    + boxCodesToStore.Count
                    + pallettesToStore.Count
                    + itemCriptoIdsToRelease.Count
                    + boxCriptoIdsToRelease.Count;

                // Registering the file means it is deleted after the normal save. The state is set
                // whatever it was before, which also leaves SaveError.
                lock(stateLock) {
                    if(!emergencyFileNames.Contains(fileName)) {
                        emergencyFileNames.Add(fileName);
                    }
                    state = PowerOffState.SavedWaitingForNormalSave;
                }
                // Clears the pause that StartEmergencySave set.
                if (mItemsOperation != null) {
                    mItemsOperation.isPowerOffStorePaused = false;
                }
                recoveryResult.IsRecovered = true;
                Logging.LogCatch(mParam,
                    $"Аварийный снимок передан в LostData. File={Path.GetFileName(fileName)}; Restored={recoveryResult.RestoredCount}; AlreadyStored={recoveryResult.AlreadyStoredCount}",
                    "PowerOff RestoreStartupSnapshot");
            } catch(Exception ex) {
                recoveryResult.Error = ex.Message;
                Logging.LogCatch(mParam, ex, "PowerOff RestoreStartupSnapshot");
            }
            return recoveryResult;
        }

        /// <summary>
        /// Отказывается от восстановления выбранного аварийного файла.
        /// </summary>
        /// <param name="fileName">Полный путь к аварийному файлу.</param>
        /// <returns>Результат удаления файла.</returns>
        public PowerOffSaveResult DiscardStartupSnapshot(string fileName) {
            PowerOffSaveResult discardResult = new() {
                FileName = fileName
            };
            try {
                // Uses the same path rule as reading, so a .tmp file or a file outside the folder
                // is refused. State is not changed.
                if (!IsEmergencySnapshotFile(fileName)) {
                    throw new InvalidDataException("Указан недопустимый файл аварийного сохранения.");
                }
                File.Delete(fileName);
                // IsSaved is reused here to mean the file was deleted.
                discardResult.IsSaved = true;
                Logging.LogCatch(mParam,
                    "Оператор отказался от восстановления аварийного снимка: " + Path.GetFileName(fileName),
                    "PowerOff DiscardStartupSnapshot");
            } catch(Exception ex) {
                discardResult.Error = ex.Message;
                Logging.LogCatch(mParam, ex, "PowerOff DiscardStartupSnapshot");
            }
            return discardResult;
        }

        /// <summary>
        /// Помечает линию как требующую проверки после ошибки открытия аварийного файла.
        /// </summary>
        public void SetStartupRecoveryError() {
            // SaveError blocks StartEmergencySave and TryFinishAfterNormalSave. In this class only
            // RestoreStartupSnapshot sets a different state afterwards.
            lock(stateLock) {
                state = PowerOffState.SaveError;
            }
        }

        /// <summary>
        /// Запускает аварийную запись данных после сигнала Power_Off.
        /// </summary>
        /// <param name="orderInfo">Текущий активный заказ линии.</param>
        /// <param name="stopLine">Действие, переводящее линию в остановленный режим.</param>
        /// <returns>true, если аварийная запись запущена; false, если запись уже активна.</returns>
        public bool StartEmergencySave(ProductionOrderInfo orderInfo, Action stopLine) {
            // The check and the change to Saving happen under one lock. A second signal while any
            // save is active returns false.
            lock(stateLock) {
                if(state != PowerOffState.Idle) {
                    return false;
                }
                // Drops any reset signal received before this power-off.
                isSignalResetReceived = false;
                state = PowerOffState.Saving;
            }
            try {
                // Storing is paused before the line stops. An exception from stopLine is logged
                // and the snapshot is still taken.
                if (mItemsOperation != null) {
                    mItemsOperation.isPowerOffStorePaused = true;
                }
                stopLine();
            } catch(Exception ex) {
                Logging.LogCatch(mParam, ex, "PowerOff StartEmergencySave StopLine");
            }
            // Runs on the thread pool. The caller does not wait, and the outcome is read from
            // EmergencySaveTask or State.
            EmergencySaveTask = Task.Run(() => StoreEmergencySnapshot(orderInfo));
            return true;
        }

        /// <summary>
        /// Получает сигнал повторного включения питания.
        /// </summary>
        /// <returns>true, если можно запускать штатную запись сохраненных данных.</returns>
        public bool RecoverAfterPowerOff() {
            // Always records the reset. During Saving it returns false, and StoreEmergencySnapshot
            // later reads the flag. Only SavedWaitingForSignalReset moves on, unpauses storing and
            // returns true.
            lock(stateLock) {
                isSignalResetReceived = true;
                if(state == PowerOffState.Saving) {
                    return false;
                }
                if(state == PowerOffState.SavedWaitingForSignalReset) {
                    state = PowerOffState.SavedWaitingForNormalSave;
                    if (mItemsOperation != null) {
                        mItemsOperation.isPowerOffStorePaused = false;
                    }
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Проверяет штатную запись и удаляет аварийный файл после ее завершения.
        /// </summary>
        /// <returns>true, если задача подтверждения завершения запущена.</returns>
        public bool TryFinishAfterNormalSave() {
            // The cheap state check comes first. IsNormalDataSaved runs outside stateLock because
            // it takes the queue locks and queries the database.
            lock(stateLock) {
                if(state != PowerOffState.SavedWaitingForNormalSave) {
                    return false;
                }
            }
            if(!IsNormalDataSaved()) {
                return false;
            }
            // The state is checked again because it may have changed during the check. Moving to
            // FinalizingNormalSave lets only one delete task start.
            lock(stateLock) {
                if(state != PowerOffState.SavedWaitingForNormalSave) {
                    return false;
                }
                state = PowerOffState.FinalizingNormalSave;
            }
            NormalSaveCompletionTask = Task.Run(DeleteEmergencySnapshot);
            return true;
        }

        /// <summary>
        /// Builds and writes the snapshot. It records the resulting state, or SaveError if any step
        /// throws.
        /// </summary>
        private PowerOffSaveResult StoreEmergencySnapshot(ProductionOrderInfo orderInfo) {
            PowerOffSaveResult storeResult = new();
            try {
                // Аварийный файл должен сам содержать все несохраненные данные.
                PowerOffEmergencySnapshot snapshot = new() {
                    LineId = mParam.LineID,
                    OrderId = orderInfo != null && orderInfo.order != null ? orderInfo.order.ID : 0,
                    OrderNum = orderInfo != null && orderInfo.order != null ? orderInfo.order.OrderNum : 0,
                    ProductId = orderInfo != null && orderInfo.production != null ? orderInfo.production.ID : 0,
                    WorkDate = orderInfo != null ? orderInfo.WorkDate : DateTime.MinValue
                };
                // With a null orderInfo the IDs and numbers are 0, WorkDate is DateTime.MinValue,
                // and the cripto ID lists keep the snapshot's defaults.
                if (orderInfo != null) {
                    snapshot.FreeItemCriptoIds = orderInfo.mCriptoStack.GetNotChecketIDs(false).Where(id => id > 0).Distinct().ToList();
                    snapshot.FreeBoxCriptoIds = orderInfo.mCriptoBoxStack.GetNotChecketIDs(false).Where(id => id > 0).Distinct().ToList();
                }
                if (mItemsOperation != null) {
                    // Each queue is locked on the list object itself while it is enumerated, the
                    // same lock IsNormalDataSaved takes.
                    lock(mItemsOperation.listResultsToStore) {
                        foreach(Results item in mItemsOperation.listResultsToStore) {
                            snapshot.ResultsToStore.Add(item.Copy());
                        }
                    }
                    lock(mItemsOperation.listRejectsToStore) {
                        foreach(Rejecting item in mItemsOperation.listRejectsToStore) {
                            snapshot.RejectsToStore.Add(item.Copy());
                        }
                    }
                    lock(mItemsOperation.listBoxToStore) {
                        foreach(ResultBox item in mItemsOperation.listBoxToStore) {
                            snapshot.BoxesToStore.Add(item.Copy());
                        }
                    }
                    lock(mItemsOperation.listBoxBarCodesToStore) {
                        foreach(BoxBarCodes item in mItemsOperation.listBoxBarCodesToStore) {
                            snapshot.BoxCodesToStore.Add(item.Copy());
                        }
                    }
                    lock(mItemsOperation.listPallettToStore) {
                        foreach(ResultPallett item in mItemsOperation.listPallettToStore) {
                            snapshot.PallettesToStore.Add(item.Copy());
                        }
                    }
                }
                // Пакеты, DataMatrix и паллеты, уже взятые потоками записи, хранятся
                // в их списках сохранения.
                if (mSql != null) {
                    // A null write list is skipped. These lists become the Writing* collections
                    // that RestoreStartupSnapshot checks against the database or re-queues.
                    if (mSql.writeResults != null) {
                        foreach (Results item in mSql.writeResults) {
                            snapshot.WritingResults.Add(item.Copy());
                        }
                    }
                    if (mSql.writeRejects != null) {
                        foreach (Rejecting item in mSql.writeRejects) {
                            snapshot.WritingRejects.Add(item.Copy());
                        }
                    }
                    if (mSql.writeBoxes != null) {
                        foreach (ResultBox item in mSql.writeBoxes) {
                            snapshot.WritingBoxes.Add(item.Copy());
                        }
                    }
                    if (mSql.writeBoxCodes != null) {
                        foreach (BoxBarCodes item in mSql.writeBoxCodes) {
                            snapshot.WritingBoxCodes.Add(item.Copy());
                        }
                    }
                    if (mSql.writePallettes != null) {
                        foreach (ResultPallett item in mSql.writePallettes) {
                            snapshot.WritingPallettes.Add(item.Copy());
                        }
                    }
                }

                string safeDirectory = Path.Combine(mParam.InitDirectory, "LostData", "EmergencyPowerOff");
                Directory.CreateDirectory(safeDirectory);
                // The save timestamp plus IncidentId form a name that matches the PowerOff_*.json
                // pattern used at startup.
                string fileName = $"PowerOff_{snapshot.SaveDate:yyyyMMdd_HHmmss_fff}_{snapshot.IncidentId}.json";
                string filePath = Path.Combine(safeDirectory, fileName);
                // Writing to .tmp and then renaming means a .json file exists only when its
                // content is complete.
                string tmpFilePath = filePath + ".tmp";
                // CreateNew throws if the temporary file already exists. WriteThrough together
                // with Flush(true) asks for the data to reach the disk before the rename.
                using(FileStream stream = new(tmpFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
                    JsonSerializer.Serialize(stream, snapshot, new JsonSerializerOptions {
                        IncludeFields = true
                    });
                    stream.Flush(true);
                }
                // File.Move without overwrite throws if the target name is already taken, which
                // ends in SaveError.
                File.Move(tmpFilePath, filePath);

                bool restoredAfterReset;
                lock(stateLock) {
                    // Only this new file is tracked afterwards; paths registered earlier by
                    // RestoreStartupSnapshot are dropped.
                    emergencyFileNames.Clear();
                    emergencyFileNames.Add(filePath);
                    // Example: if the power-return signal came during the write, go straight to
                    // SavedWaitingForNormalSave and unpause storing; otherwise wait for
                    // RecoverAfterPowerOff.
                    state = isSignalResetReceived
                        ? PowerOffState.SavedWaitingForNormalSave
                        : PowerOffState.SavedWaitingForSignalReset;
                    restoredAfterReset = isSignalResetReceived;
                }
                if (restoredAfterReset) {
                    if (mItemsOperation != null) {
                        mItemsOperation.isPowerOffStorePaused = false;
                    }
                }
                storeResult.IsSaved = true;
                storeResult.FileName = filePath;
                Logging.LogCatch(mParam,
                    $"Аварийный снимок Power_Off сохранен. OrderId={snapshot.OrderId}; OrderNum={snapshot.OrderNum}; " +
                    $"ItemCripto={snapshot.FreeItemCriptoIds.Count}; BoxCripto={snapshot.FreeBoxCriptoIds.Count}; File={fileName}",
                    "PowerOff StoreEmergencySnapshot");
            } catch(Exception ex) {
                // On failure the pause flag keeps its value. A .tmp file may remain and is then
                // reported by GetIncompleteSnapshotFiles.
                lock(stateLock) {
                    state = PowerOffState.SaveError;
                }
                storeResult.Error = ex.Message;
                Logging.LogCatch(mParam, ex, "PowerOff StoreEmergencySnapshot");
            }
            return storeResult;
        }

        /// <summary>
        /// Returns true only when all five queues are empty, isAsyncDataFree reports true and
        /// TestForLostData reports false. Missing dependencies or an exception give false, so
        /// finishing never succeeds without mItemsOperation and mSql.
        /// </summary>
        private bool IsNormalDataSaved() {
            if (mItemsOperation == null || mSql == null) {
                return false;
            }
            lock(mItemsOperation.listResultsToStore) {
                if(mItemsOperation.listResultsToStore.Count > 0) {
                    return false;
                }
            }
            lock(mItemsOperation.listRejectsToStore) {
                if(mItemsOperation.listRejectsToStore.Count > 0) {
                    return false;
                }
            }
            lock(mItemsOperation.listBoxToStore) {
                if(mItemsOperation.listBoxToStore.Count > 0) {
                    return false;
                }
            }
            lock(mItemsOperation.listBoxBarCodesToStore) {
                if(mItemsOperation.listBoxBarCodesToStore.Count > 0) {
                    return false;
                }
            }
            lock(mItemsOperation.listPallettToStore) {
                if(mItemsOperation.listPallettToStore.Count > 0) {
                    return false;
                }
            }
            if(!mSql.isAsyncDataFree()) {
                return false;
            }
            try {
                return !mSql.TestForLostData(mParam);
            } catch(Exception ex) {
                Logging.LogCatch(mParam, ex, "PowerOff IsNormalDataSaved");
                return false;
            }
        }

        /// <summary>
        /// The path list is copied under the lock and the files are deleted outside it.
        /// </summary>
        private PowerOffSaveResult DeleteEmergencySnapshot() {
            PowerOffSaveResult deleteResult = new();
            try {
                List<string> filesToDelete;
                lock(stateLock) {
                    filesToDelete = [.. emergencyFileNames];
                }
                // An empty list is an error, so finishing with nothing registered ends in
                // SaveError.
                if(filesToDelete.Count == 0) {
                    throw new FileNotFoundException("Не найден аварийный файл Power_Off.");
                }
                foreach(string fileName in filesToDelete) {
                    // A missing or invalid path throws. Files deleted earlier in the loop stay
                    // deleted, while the list is kept and the state becomes SaveError.
                    if(!IsEmergencySnapshotFile(fileName) || !File.Exists(fileName)) {
                        throw new FileNotFoundException("Не найден аварийный файл Power_Off.", fileName);
                    }
                    File.Delete(fileName);
                }
                lock(stateLock) {
                    emergencyFileNames.Clear();
                    state = PowerOffState.Idle;
                }
                deleteResult.IsSaved = true;
                // All deleted names are joined with ";" in one field.
                deleteResult.FileName = string.Join(";", filesToDelete.Select(Path.GetFileName));
                Logging.LogCatch(mParam,
                    "Штатная запись после Power_Off подтверждена. Аварийный файл удален.",
                    "PowerOff DeleteEmergencySnapshot");
            } catch(Exception ex) {
                lock(stateLock) {
                    state = PowerOffState.SaveError;
                }
                deleteResult.Error = ex.Message;
                Logging.LogCatch(mParam, ex, "PowerOff DeleteEmergencySnapshot");
            }
            return deleteResult;
        }

        /// <summary>
        /// Accepts only a path inside the emergency folder with the .json extension and a name
        /// starting with PowerOff_, compared case-insensitively.
        /// </summary>
        private bool IsEmergencySnapshotFile(string fileName) {
            if(string.IsNullOrWhiteSpace(fileName)) {
                return false;
            }
            string safeDirectory = Path.GetFullPath(Path.Combine(mParam.InitDirectory, "LostData", "EmergencyPowerOff"));
            // GetFullPath resolves relative and ".." segments before the prefix test, so
            // "dir/../x.json" is judged by where it actually points.
            string fileDirectory = Path.GetFullPath(fileName);
            // The added separator stops a sibling folder such as EmergencyPowerOffOld from passing
            // the prefix test.
            return fileDirectory.StartsWith(safeDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                Path.GetExtension(fileDirectory).Equals(".json", StringComparison.OrdinalIgnoreCase) &&
                Path.GetFileName(fileDirectory).StartsWith("PowerOff_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes one list to a new LostData file named prefix_PowerOff_&lt;guid&gt;.json. A null
        /// or empty list writes nothing, and each call creates a new file.
        /// </summary>
        private void StoreRecoveredList<T>(string prefix, List<T> items) {
            if(items == null || items.Count == 0) {
                return;
            }
            string lostDataPath = Path.Combine(mParam.InitDirectory, "LostData");
            Directory.CreateDirectory(lostDataPath);
            string fileName = Path.Combine(lostDataPath, $"{prefix}_PowerOff_{Guid.NewGuid()}.json");
            // CreateNew together with WriteThrough and Flush(true) is the same write pattern the
            // snapshot uses.
            using(FileStream stream = new(fileName, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
                JsonSerializer.Serialize(stream, items, new JsonSerializerOptions {
                    IncludeFields = true
                });
                stream.Flush(true);
            }
            Logging.LogFile(mParam, "store_data.txt", $"LostData saved: type={prefix}; count={items.Count}; file={Path.GetFileName(fileName)}", "PowerOff StoreRecoveredList");
        }

        /// <summary>
        /// Writes the item and box cripto IDs to their own LostData file, tagged with the
        /// snapshot's line, order and product.
        /// </summary>
        private void StoreRecoveredCriptoReserve(
            PowerOffEmergencySnapshot snapshot,
            List<long> itemIds,
            List<long> boxIds) {
            // Nothing is written when both lists are empty.
            if(itemIds.Count == 0 && boxIds.Count == 0) {
                return;
            }
            CriptoReserveLostData lostData = new() {
                LineId = snapshot.LineId,
                OrderId = snapshot.OrderId,
                ProductionId = snapshot.ProductId,
                ItemCriptoIds = itemIds,
                BoxCriptoIds = boxIds
            };
            string lostDataPath = Path.Combine(mParam.InitDirectory, "LostData");
            Directory.CreateDirectory(lostDataPath);
            string fileName = Path.Combine(lostDataPath, $"CriptoReserve_PowerOff_{Guid.NewGuid():N}.json");
            using(FileStream stream = new(fileName, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
                // IncludeFields is not needed here because CriptoReserveLostData exposes only
                // properties.
                JsonSerializer.Serialize(stream, lostData);
                stream.Flush(true);
            }
            // Нельзя ставить обратно в свободный кэш до фактического восстановления в БД.
            Logging.LogFile(
                mParam,
                "store_data.txt",
                $"LostData saved: type=CriptoReserve; itemCount={itemIds.Count}; boxCount={boxIds.Count}; file={Path.GetFileName(fileName)}",
                "PowerOff StoreRecoveredCriptoReserve");
        }

        /// <summary>
        /// Shape of the CriptoReserve file. CreatedAt holds the local time of the restore, not the
        /// time of the power-off.
        /// </summary>
        private class CriptoReserveLostData {
            public int LineId { get; set; }
            public long OrderId { get; set; }
            public long ProductionId { get; set; }
            public DateTime CreatedAt { get; set; } = DateTime.Now;
            public List<long> ItemCriptoIds { get; set; } = [];
            public List<long> BoxCriptoIds { get; set; } = [];
        }
    }
}
