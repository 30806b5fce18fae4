/*
 * Keeps the kiosk's data in two LiteDB files inside a Data folder under the working directory.
 * dbPetPrintLocal.db holds the Engraving records made on this machine, and dbPetPrint.db holds the
 * Product catalogue. Every helper opens its database through GetLocalDB or GetRemoteDB and
 * disposes it before returning, so query results are copied into lists inside the using block.
 * Engravings follow a cycle: InsertEngraving returns a Guid, the time, survey and upload methods
 * later look the record up by it, and GetEngravingsToSend selects the records not yet marked
 * uploaded.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using LiteDB;
using log4net;
using Newtonsoft.Json;
using BelbeTra.VendingMachines.Tagging.Objects;
using System.Linq;

namespace BelbeTra.VendingMachines.Tagging.Core.Data
{
    /// <summary>
    /// Holds no state besides the two public factory delegates, which are settable fields, so
    /// assigning either one redirects every helper that opens that database.
    /// </summary>
    public static class BDHelper
    {
        #region Properties
        /// <summary>
        /// Get the Local Engravings Litedb
        /// </summary>
        public static Func<LiteDatabase> GetLocalDB = () => new LiteDatabase(GetDatabaseConnString(DatabaseType.Local));

        /// <summary>
        /// Get the Remote Products Litedb
        /// </summary>
        public static Func<LiteDatabase> GetRemoteDB = () => new LiteDatabase(GetDatabaseConnString(DatabaseType.Remote));
        #endregion

        #region VAR
        private static readonly ILog _logManager = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static Boolean _checkDataFolderExistence = false;
        /// <summary>
        /// Only selects the file-name suffix in GetDatabaseConnString.
        /// </summary>
        private enum DatabaseType
        {
            Local, Remote
        }
        #endregion

        #region Functions
        /// <summary>
        /// Making sure the litedb connection is correct
        /// </summary>
        private static string GetDatabaseConnString(DatabaseType type)
        {
            if(!_checkDataFolderExistence)
            {
                // The Data folder is created before the path is handed to LiteDB, so the database
                // file can be created inside it.
                if (!Directory.Exists("Data"))
                {
                    Directory.CreateDirectory("Data");
                }
            }
            // Only the local file gets the Local suffix: Local yields Data\dbPetPrintLocal.db and
            // Remote yields Data\dbPetPrint.db. Connection=shared lets separate LiteDatabase
            // instances open the same file.
            return $"Filename=Data\\dbPetPrint{(type == DatabaseType.Local ? "Local" : "")}.db;Connection=shared;Password=DB_PASSWORD_PLACEHOLDER";
        }
        /// <summary>
        /// Will load the database with the last save
        /// </summary>
        public static void LoadDatabase()
        {
            // Opening each database creates its file if it is missing, so both files exist after
            // this call.
            using (var database = GetLocalDB())
            {
                var engravings = database.GetCollection<Engraving>();
            }
            using (var database = GetRemoteDB())
            {
                var product = database.GetCollection<Product>();
            }
        }
        #region Products

        public static IEnumerable<Product> GetProductsByTypeAndFinishing(String type, String finishing)
        {
            using (var database = GetRemoteDB())
            {
                // Reads every product into memory, keeps those with case-sensitive equal type and
                // finishing, and sorts them by Id. ToList runs inside the using block because a
                // lazy query would otherwise be enumerated after the database is disposed.
                return database.GetCollection<Product>().FindAll().Where(p => p.TagType == type && p.TagFinishing == finishing).OrderBy(x => x.Id).ToList();
            }
        }

        #endregion

        #region Engraving
        /// <summary>
        /// Insert a record in the Local Engraving Db 
        /// </summary>
        public static Guid InsertEngraving(String cardCode, String productCode, String frontText, String backText, String frontTextFont, String backTextFont)
        {
            using (var database = GetLocalDB())
            {
                var col = database.GetCollection<Engraving>();
                // This Guid becomes the record id; the caller passes it back to UpdateTimeToPrint,
                // SaveSurvey and SetEngravingAsUploaded.
                var id = Guid.NewGuid();
                // Date is local time from DateTime.Now, the same clock GetEngravingsToSend uses to
                // age the record.
                col.Insert(new Engraving()
                {
                    Id = id,
                    Card = cardCode,
                    ProductId = productCode,
                    Date = DateTime.Now,
                    TextFront = frontText,
                    TextBack = backText,
                    FontFront = frontTextFont,
                    FontBack = backTextFont
                });
                return id;
            }
        }


        /// <summary>
        /// Updates with the Time that elapsed during the engraving process
        /// </summary>
        public static void UpdateTimeToPrint(Guid cardId, Double timeElapsed)
        {
            using (var database = GetLocalDB())
            {
                var col = database.GetCollection<Engraving>();
                // cardId must come from InsertEngraving; FindById returns null for an unknown id,
                // and the next line would then throw NullReferenceException.
                var engraving = col.FindById(cardId);
                engraving.TimeToPrint = timeElapsed;
                col.Update(engraving);
            }
        }
        /// <summary>
        /// Save the Survey in the Local DB
        /// </summary>
        public static void SaveSurvey(Guid cardId, Object survey)
        {
            using (var database = GetLocalDB())
            {
                var col = database.GetCollection<Engraving>();
                var engraving = col.FindById(cardId);
                // The survey is stored as a JSON string; once Survey is non-null,
                // GetEngravingsToSend returns the record without waiting for it to age.
                engraving.Survey = JsonConvert.SerializeObject(survey);
                col.Update(engraving);
            }
        }

        #endregion

        #region Helpers
        /// <summary>
        /// Will thell you if Product database is empty
        /// </summary>
        public static Boolean HasNoProducts()
        {
            using (var database = GetRemoteDB())
            {
                // The count is taken on the collection itself without loading any product.
                return database.GetCollection<Product>().Count() == 0;
            }
        }

        public static IEnumerable<Product> GetAllProducts()
        {
            using (var database = GetRemoteDB())
            {
                return database.GetCollection<Product>().FindAll().ToList();
            }
        }
        /// <summary>
        /// Gets all the tag types in the database
        /// </summary>
        public static IEnumerable<String> GetTagTypes()
        {
            using (var database = GetRemoteDB())
            {
                // Null tag types are kept here, while GetTagFinishing drops null finishings.
                return database.GetCollection<Product>().FindAll().Select(p => p.TagType).Distinct().ToList() ?? new List<String>();
            }
        }

        public static IEnumerable<String> GetTagFinishing(String tagType)
        {
            using (var database = GetRemoteDB())
            {
                // Example: products (A, Gold), (A, null), (A, Gold) and (B, Silver) with tagType A
                // yield only Gold.
                return database.GetCollection<Product>().FindAll().Where(p => p.TagType == tagType).Select(p => p.TagFinishing).Where(f => f != null).Distinct().ToList() ?? new List<String>();
            }
        }

        public static String GetTagFinishingByProduct(String product)
        {
            using (var database = GetRemoteDB())
            {
                // Looks up the product whose id is this code; the null-conditional returns null
                // when there is none.
                return database.GetCollection<Product>().FindById(product)?.TagFinishing;
            }
        }

        public static Product GetProductByCode(String id)
        {
            using (var database = GetRemoteDB())
            {
                return database.GetCollection<Product>().FindById(id);
            }
        }

        public static void InsertProduct(Product product)
        {
            using (var database = GetRemoteDB())
            {
                var col = database.GetCollection<Product>();
                // Insert only adds; LiteDB rejects an id that already exists, while UpsertProduct
                // replaces the stored product.
                col.Insert(product);
            }
        }

        public static void UpdateProduct(Product product)
        {
            using (var database = GetRemoteDB())
            {
                var col = database.GetCollection<Product>();
                // Update replaces the document with the same id and returns false when none
                // matches; that result is not used here.
                col.Update(product);
            }
        }

        public static void UpsertProduct(Product product)
        {
            using (var database = GetRemoteDB())
            {
                var col = database.GetCollection<Product>();
                // Inserts when the id is new and replaces the stored product otherwise.
                col.Upsert(product);
            }
        }

        public static IEnumerable<Engraving> GetEngravingsToSend(Int32 olderThanInMinutes)
        {
            using (var database = GetLocalDB())
            {
                var col = database.GetCollection<Engraving>();
                // Uploaded is matched in the database, with no skip and no practical limit; the
                // survey and age test then runs in memory. Example with olderThanInMinutes = 30: a
                // record saved 45 minutes ago without a survey is returned (45 > 30). One saved 10
                // minutes ago is returned only if it has a survey, and one exactly 30 minutes old
                // is not returned.
                return col.Find(Query.EQ("Uploaded", false), 0, int.MaxValue).Where(e => e.Survey != null || DateTime.Now.Subtract(e.Date).TotalMinutes > olderThanInMinutes).ToList();
            }
        }

        public static void SetEngravingAsUploaded(Guid id)
        {
            using (var database = GetLocalDB())
            {
                var col = database.GetCollection<Engraving>();
                var engraving = col.FindById(id);
                // Once this is set, the record no longer matches the Uploaded = false query in
                // GetEngravingsToSend.
                engraving.Uploaded = true;
                col.Update(engraving);
            }
        }
        #endregion
        #endregion
    }
}
