/*
 * Fills a generated serial code into a row's field map, using the newest code rule in IdentityCode
 * that matches the table. CreateCode picks that rule, narrowed to the current service or tenant,
 * and builds the code's start from the rule's prefix, separator and optional date pattern. It
 * takes the next number from the shared IdentityCode._counters dictionary. The first time a key is
 * used, GetLastIncrementBySql reads the highest existing code from the table and counting goes on
 * from there; after that each call only adds one in memory.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TorveLix.Core.BaseProvider;
using TorveLix.Core.Configuration;
using TorveLix.Core.Const;
using TorveLix.Core.DBManager;
using TorveLix.Core.Enums;
using TorveLix.Core.ManageUser;
using TorveLix.Core.Models;
using TorveLix.Core.UserManager;
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.Extensions
{
    public static class IdentitySqlCode
    {
        /// <summary>
        /// Returns without changes when no rule, code field, table info or database service is
        /// found; otherwise it writes the code into mainData. leftQuote and rightQuote wrap
        /// identifiers in the lookup SQL and may be null.
        /// </summary>
        public static void CreateCode(Dictionary<string, object> mainData, string tableName, List<TableColumnField> tableColumns = null,string leftQuote = null, string rightQuote = null)
        {
            var rules = IdentityCode.CodeRules.Where(x =>
                !string.IsNullOrEmpty(x.TableName) &&
                x.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase));

            if (AppSetting.UseDynamicShareDB)
            {
                // With a shared dynamic database only the current service's rules apply; with a
                // tenancy field, only rules whose TenancyId equals the current service id as text.
                rules = rules.Where(x => x.DbServiceId == UserContext.CurrentServiceId);
            }
            else if (AppSetting.TenancyField != null)
            {
                rules = rules.Where(x => x.TenancyId == UserContext.CurrentServiceId.ToString());
            }

            // Several rules can match one table; the most recently created one wins.
            var rule = rules
                .OrderByDescending(x => x.CreateDate)
                .FirstOrDefault();

            if (rule == null) return;

            RuleIncremental ruleIncremental = RuleIncremental.day;
            // A null or unknown RuleIncremental value falls back to day.
            try { ruleIncremental = (RuleIncremental)Enum.Parse(typeof(RuleIncremental), rule.RuleIncremental); }
            catch { ruleIncremental = RuleIncremental.day; }

            string codeFieldName = rule.Field;
            if (tableColumns != null && !string.IsNullOrEmpty(codeFieldName))
            {
                // The rule's field name is matched case-insensitively, and the column's own
                // spelling is used for the mainData key and the SQL.
                var trueColumn = tableColumns.FirstOrDefault(c => c.ColumnName.Equals(codeFieldName, StringComparison.OrdinalIgnoreCase));
                if (trueColumn != null) codeFieldName = trueColumn.ColumnName;
            }

            if (string.IsNullOrEmpty(codeFieldName)) return;

            var tableInfo = TableColumnContext.TableInfo.FirstOrDefault(x =>
                !string.IsNullOrEmpty(x.TableName) &&
                x.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase));
            
            if (tableInfo == null) return;

            // When TableTrueName is set, it is the name used in the SQL.
            string dbTableName = string.IsNullOrEmpty(tableInfo.TableTrueName) ? tableInfo.TableName : tableInfo.TableTrueName;
            
            string dbService = tableInfo.DBServer;
            if (string.IsNullOrEmpty(dbService)) return;

            var preCode = rule.PrefixCode ?? "";
            var ruleSplit = rule.ConcatenationSymbol ?? "";
            var suffix = rule.RuleType;
            // A RuleType of "none" means the code has no date part.
            if (suffix == RuleIncremental.none.ToString()) suffix = null;

            // dateNow is the start of the current day, or the first day of the current month or
            // year. For any other increment it is null, so no date filter is applied and the count
            // never restarts by period.
            DateTime? dateNow = ruleIncremental switch
            {
                RuleIncremental.day => StringExtension.GetDateTime(DateTime.Now.ToString("yyyy-MM-dd")).Value,
                RuleIncremental.month => StringExtension.GetDateTime(DateTime.Now.ToString("yyyy-MM-01")).Value,
                RuleIncremental.year => StringExtension.GetDateTime(DateTime.Now.ToString("yyyy-01-01")).Value,
                _ => null
            };

            // dateStr is part of the cache key. When a new day, month or year begins, the key
            // changes and the next number is read from the database again.
            string dateStr = dateNow?.ToString("yyyy-MM-dd") ?? "none";
            // With prefix "SO", separator "-" and no date pattern this is "SO-"; with a pattern, the
            // formatted current time sits between two separators.
            string codePrefix = (suffix == null ? preCode : (preCode + ruleSplit + DateTime.Now.ToString(suffix))) + ruleSplit;
            // OrderFiled names the date column that limits the lookup to the current period;
            // otherwise the configured creation date field is used.
            string dateFieldName = !string.IsNullOrWhiteSpace(rule.OrderFiled) ? rule.OrderFiled : AppSetting.CreateMember.DateField;

            string mulUserId = "";
            if (AppSetting.UseDynamicShareDB || !string.IsNullOrEmpty(AppSetting.TenancyField))
            {
                // The service id suffix keeps counters of different services or tenants apart
                // under the same table and period.
                mulUserId = $"_{UserContext.CurrentServiceId}";
            }

            string cacheKey = $"{tableName}_{ruleIncremental}_{dateStr}{mulUserId}";

            // Only the add factory queries the database, when the key is absent; an existing key
            // just gets one more. The database result plus one is the first number issued, e.g. a
            // last code ending in 41 gives 42.
            int currentIncrement = IdentityCode._counters.AddOrUpdate(cacheKey,
                k =>
                {
                    return GetLastIncrementBySql(
                        dbService: dbService,
                        dbTableName: dbTableName,
                        codeFieldName: codeFieldName,
                        preCode: preCode,
                        dateFieldName: dateFieldName,
                        dateNow: dateNow,
                        len: rule.ValueLen,
                        prefixLength: codePrefix.Length,
                        leftQuote: leftQuote,
                        rightQuote: rightQuote) + 1;
                },
                (k, existingValue) => existingValue + 1);

            // With prefix "SO", separator "-", no date pattern, ValueLen 4 and increment 12, this
            // gives "SO-0012"; past 9999 the number takes more digits, e.g. "SO-10000".
            string newCode = codePrefix
                             + currentIncrement.ToString("D" + rule.ValueLen.ToString());

            // Any value the caller already placed in this field is overwritten.
            mainData[codeFieldName] = newCode;
        }

        /// <summary>
        /// Execute SQL to get max code
        /// </summary>
        private static int GetLastIncrementBySql(string dbService, string dbTableName, string codeFieldName, string preCode, string dateFieldName, DateTime? dateNow, int len, int prefixLength, string leftQuote, string rightQuote)
        {
            // Null quotes leave the identifiers bare.
            string fullTableName = leftQuote + dbTableName + rightQuote;
            string fullCodeFieldName = leftQuote + codeFieldName + rightQuote;
            string fullDateFieldName = string.IsNullOrWhiteSpace(dateFieldName) ? null : leftQuote + dateFieldName + rightQuote;

            // The LIKE matches on the rule's prefix only, not the date part, so the date condition
            // is what limits the match to the current period.
            string whereClause = $"{fullCodeFieldName} LIKE @preCodeLike";
            if (dateNow != null && !string.IsNullOrEmpty(fullDateFieldName))
            {
                whereClause += $" AND {fullDateFieldName} >= @dateNow";
            }

            // Without a cached type for the service, DBType.Name is used; a name that is not a
            // DbCurrentType member makes Enum.Parse throw.
            var dbType = DbRelativeCache.GetDbType(dbService) ?? DBType.Name;
            var dbCurrentType = (DbCurrentType)Enum.Parse(typeof(DbCurrentType), dbType, ignoreCase: true);
            
            string sql;
            // Each dialect needs its own syntax to return just the top row. Longer codes come first,
            // so "SO-10000" is found before "SO-9999".
            if (dbCurrentType == DbCurrentType.MsSql)
            {
                sql = $"SELECT TOP 1 {fullCodeFieldName} FROM {fullTableName} WHERE {whereClause} ORDER BY LEN({fullCodeFieldName}) DESC, {fullCodeFieldName} DESC";
            }
            else if (dbCurrentType == DbCurrentType.Oracle)
            {
                sql = $"SELECT {fullCodeFieldName} FROM {fullTableName} WHERE {whereClause} ORDER BY LENGTH({fullCodeFieldName}) DESC, {fullCodeFieldName} DESC FETCH FIRST 1 ROWS ONLY";
            }
            else
            {
                sql = $"SELECT {fullCodeFieldName} FROM {fullTableName} WHERE {whereClause} ORDER BY LENGTH({fullCodeFieldName}) DESC, {fullCodeFieldName} DESC LIMIT 1";
            }

            var repo = DBServerProvider.GetSqlDapperWidthDbService(dbService);
            // Both values are passed as parameters, so the prefix and date are not placed into the
            // SQL text.
            string lastCode = repo.QueryFirst<string>(sql, new { preCodeLike = preCode + "%", dateNow });

            // An empty or null result counts as 0, so the first code issued ends in 1.
            if (string.IsNullOrEmpty(lastCode)) return 0;

            if (lastCode.Length >= len)
            {
                // What follows the code's prefix (at least the last len characters) is read as the
                // number: with len 4, "AB-0012" gives 12 and "AB-10012" gives 10012. A shorter or
                // non-numeric value yields 0, so counting restarts at 1.
                var numPart = lastCode.Substring(Math.Min(prefixLength, lastCode.Length - len));
                if (int.TryParse(numPart, out int num)) return num;
            }
            return 0;
        }
    }
}
