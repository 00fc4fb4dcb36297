/*
 * Holds two static helpers. NameCache maps object keys to names in one shared instance; keys are
 * GUID strings or object IDs written as decimal text. A miss queries t_object by GUID or Object_ID
 * and caches the row under both its ID and its GUID, and Reload empties the map and reseeds it
 * with the primitive types. ModifyLog appends one comma-separated line per create, update or
 * delete to the file set by SetPath, does nothing while that path is empty, retries briefly on
 * file-lock errors and reports a run of other failures only once.
 */
using System;
using System.IO;
using System.Collections.Generic;
using EA;

namespace ModelQueries
{
    /// <summary>
    /// IDと要素名/トピック名をキャッシュして取得するクラス
    /// </summary>
    internal class NameCache
    {
        /// <summary>
        /// String keys let IDs and GUIDs share one map; an int ID 42 is stored under "42".
        /// </summary>
        private readonly Dictionary<string, string> NameMap = new Dictionary<string, string>();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public NameCache() { }

        /// <summary>
        /// キャッシュに要素IDと要素名/トピック名を追加する
        /// </summary>
        /// <param name="guid">要素ID</param>
        /// <param name="name">要素名</param>
        public static void Set(string guid, string name)
        {
            // Goes through AddEntry, so an empty or "0" key is silently ignored.
            Instance.AddEntry(guid, name);
        }
        /// <summary>
        /// キャッシュに要素IDと要素名/トピック名を追加する
        /// </summary>
        /// <param name="id">要素ID</param>
        /// <param name="name">要素名</param>
        public static void Set(int id, string name)
        {
            // The ID is turned into decimal text first, e.g. 105 becomes "105"; an ID of 0 becomes
            // "0" and is dropped.
            Instance.AddEntry(string.Format("{0}", id), name);
        }
        /// <summary>
        /// キャッシュから要素名/トピック名を取得する
        /// </summary>
        /// <param name="guid">要素ID</param>
        /// <returns>要素名/トピック名</returns>
        public static string Get(string guid)
        {
            return Instance.Lookup(guid);
        }
        /// <summary>
        /// キャッシュから要素名/トピック名を取得する
        /// </summary>
        /// <param name="guid">要素ID</param>
        /// <returns>要素名/トピック名</returns>
        public static string Get(int? guid)
        {
            // A null ID returns the empty string without touching the cache or the database.
            if (guid.HasValue) return Instance.Lookup(guid.Value);
            else return "";
        }
        /// <summary>
        /// キャッシュから要素名/トピック名を取得する
        /// </summary>
        /// <param name="id">要素ID</param>
        /// <param name="name">要素名/トピック名</param>
        /// <returns>true:取得成功</returns>
        public static bool TryGetName(int id, out string name)
        {
            // A primitive-type ID is looked up by the GUID key PrimitiveIdToGuid returns; when
            // that is null the ID's decimal text is the key, and a miss can trigger a database
            // query.
            return Instance.TryLookup(PrimitiveTypeMap.PrimitiveIdToGuid(id) ?? string.Format("{0}", id), out name);
        }
        /// <summary>
        /// キャッシュを再構築
        /// </summary>
        public static void Reload()
        {
            Instance.Rebuild();
        }

        private void AddEntry(string guid, string name)
        {
            // Keys "" and "0" are never stored, matching TryLookup, which never looks them up.
            if (guid == "" || guid == "0") return;
            // Setting an existing key replaces its name.
            NameMap[guid] = name;
        }

        private string Lookup(string guid)
        {
            // A miss gives the empty string, which callers cannot tell apart from a cached empty
            // name.
            if (!TryLookup(guid, out string name)) return "";
            return name;
        }

        private string Lookup(int guid)
        {
            if (!TryLookup(PrimitiveTypeMap.PrimitiveIdToGuid(guid) ?? string.Format("{0}", guid), out string name)) return "";
            return name;
        }

        /// <summary>
        /// Checks the map first, then falls back to one t_object query; a value from either source
        /// is returned with trailing CR and LF removed.
        /// </summary>
        private bool TryLookup(string guid, out string name)
        {
            name = "";
            // These keys return false at once, with no query.
            if (guid == "" || guid == "0") return false;

            if (NameMap.TryGetValue(guid, out string res))
            {
                // Trailing CR and LF are trimmed, as on a name freshly read from the database.
                name = res.Trim('\r', '\n');
                return true;
            }

            try
            {
                string sql = "SELECT Name AS NM, Object_ID AS OID, ea_guid AS GID FROM t_object WHERE ";
                // A valid GUID is matched against ea_guid as a quoted string, text that parses as
                // an int is matched against Object_ID, and any other key returns false without a
                // query.
                if (GuidHelper.IsValidGuid(guid)) sql += "ea_guid = '" + guid + "'";
                else if (int.TryParse(guid, out int objectId)) sql += "Object_ID = " + objectId;
                else return false;
                SqlQueryResult query = new SqlQueryResult(sql);
                StringPairList result = query.GetFirstRow();
                // No row means nothing is cached, so a later lookup of the same key queries again.
                if (result == null) return false;
                else
                {
                    // The row is cached under both its Object_ID and its GUID, so a later lookup
                    // by either hits the map; names are stored as read and trimmed only when
                    // returned.
                    AddEntry(result.GetText("OID", ""), result.GetText("NM", ""));
                    AddEntry(result.GetText("GID", ""), result.GetText("NM", ""));
                    name = result.GetText("NM", "").Trim('\r', '\n');
                    return true;
                }
            }
            catch (Exception e)
            {
                // Query errors are only logged; the method then returns false with name left
                // empty.
                Logger.WriteLog("NameCache::GetName", e);
            }
            return false;
        }

        private void Rebuild()
        {
            // Clearing also drops every name loaded from the database, so the map afterwards holds
            // only the primitive types.
            NameMap.Clear();

            foreach (StringPair item in PrimitiveTypeMap.GetPrimitiveTypes())
            {
                AddEntry(item.Key, item.Value);
            }
        }
        /// <summary>
        /// インスタンス
        /// </summary>
        private static readonly NameCache Instance = new NameCache();
    }
    /// <summary>
    /// 変更情報ログを出力するクラス
    /// </summary>
    internal class ModifyLog
    {
        /// <summary>
        /// 出力ファイルパス
        /// </summary>
        private static string filePath = "";
        /// <summary>
        /// エラー発生フラグ
        /// </summary>
        private static bool hasError = false;

        /// <summary>
        /// ファイルパスを設定
        /// </summary>
        /// <param name="s">ファイルパス</param>
        public static void SetPath(string s)
        {
            // Resetting the flag ensures the first failure on the new path is reported.
            filePath = s;
            hasError = false;
        }

        /// <summary>
        /// ログ出力
        /// </summary>
        /// <param name="type">変更種別</param>
        /// <param name="id">オブジェクトID</param>
        /// <param name="isUpdate">更新フラグ</param>
        public static void LogChange(string type, int id, bool isUpdate)
        {
            // For example, LogChange("Element", 15, true) writes a line ending in ", Element, 15,
            // Update".
            Write(type, string.Format("{0}", id), isUpdate ? "Update" : "Create");
        }
        /// <summary>
        /// ログ出力
        /// </summary>
        /// <param name="type">変更種別</param>
        /// <param name="id">オブジェクトID</param>
        public static void LogDelete(string type, int id)
        {
            Write(type, string.Format("{0}", id), "Delete");
        }
        /// <summary>
        /// ログ出力
        /// </summary>
        /// <param name="type">変更種別</param>
        /// <param name="id">オブジェクトKey</param>
        public static void LogDelete(string type, string id)
        {
            Write(type, id, "Delete");
        }
        /// <summary>
        /// ログ出力
        /// </summary>
        /// <param name="type">変更種別</param>
        /// <param name="key">オブジェクトKey</param>
        /// <param name="category">処理種別</param>
        private static void Write(string type, string key, string category)
        {
            // An empty path turns logging off without any error.
            if (filePath == "") return;

            // メッセージ作成
            string msg = string.Format("{0:yyyy-MM-ddTHH:mm:ss}, {1}, {2}, {3}", DateTime.Now, type, key, category);

            // リトライ設定
            int retryCount = 0;
            // With 2 retries and a 50 ms wait, a locked file gets at most three attempts and about
            // 100 ms of waiting.
            const int maxRetries = 2;           // 最大リトライ回数
            const int waitMilliseconds = 50;    // リトライ間隔をここで自由に調整可能

            // リトライ処理
            while (true)
            {
                try
                {
                    // The file is opened in append mode and closed after each line, so nothing
                    // stays locked between writes.
                    using (var writer = new StreamWriter(filePath, true))
                    {
                        writer.WriteLine(msg);
                        // After an earlier failure, the first successful write logs "Recovered"
                        // once and clears the flag.
                        if (hasError)
                        {
                            Logger.WriteLog("ModifyInfoLog.Write", "Recovered");
                            hasError = false;
                        }
                    }
                    break;
                }
                catch (IOException ex) when (retryCount < maxRetries && IsLockError(ex))
                {
                    // The exception filter sends only lock errors, and only while retries remain,
                    // to this branch; later lock errors and all other exceptions go to the general
                    // catch.
                    System.Threading.Thread.Sleep(waitMilliseconds);
                    retryCount++;
                    continue;
                }
                catch (Exception ex)
                {
                    // Only the first failure in a run is logged; later ones stay silent until a
                    // write succeeds or SetPath is called.
                    if (!hasError) Logger.WriteError("ModifyInfoLog.Write", filePath + ": " + ex.Message);
                    hasError = true;
                    break;
                }
            }
        }

        /// <summary>
        /// ファイルロックエラー判定
        /// </summary>
        /// <param name="ex">例外情報</param>
        /// <returns>true;ロックエラー</returns>
        private static bool IsLockError(System.IO.IOException ex)
        {
            // The low 16 bits of the HResult hold the Win32 code: for example 0x80070020 & 0xFFFF
            // gives 0x20, which is 32.
            int hr = ex.HResult & 0xFFFF;  // Win32のエラーコードを抽出
            return hr == 32 || hr == 33;  // ERROR_SHARING_VIOLATION / ERROR_LOCK_VIOLATION
        }
    }
}
