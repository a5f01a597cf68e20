/*
 * Inserts and updates the SQL scripts and parameters attached to an import project in the system
 * database. An insert gives the new row the next Id within its project, one more than the current
 * maximum and starting at 1. A script inserted with ScriptOrder 0 is placed after the last script
 * of the same ScriptType. An update rewrites the row identified by ProjectId and Id and leaves
 * those two columns unchanged. Each method returns a LanlafenServiceResult with an empty error
 * string on success, which is what UpdateImportProjectAsync tests after calling the update
 * methods.
 */
using BaseServices.LanlafenImport.Models;
using Dapper;
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;
using MinoTo;

namespace BaseServices
{
    public partial class WSDataAccessLayer
    {
        /// <summary>
        ///     وارد کردن متن های تغییراتی که در طرح داده شده است
        /// </summary>
        public async Task<LanlafenServiceResult<TWISQLScript>> InsertTWISQLScriptAsync(TWISQLScript script)
        {
            try
            {
                using (SqlConnection connection = SysConnection)
                {
                    await connection.OpenAsync();

                    // Ids are numbered per project. With stored Ids 1, 2 and 5 the new Id is 6;
                    // with no scripts COALESCE yields 0, so the first Id is 1. The model's Id is
                    // overwritten even if the caller set one.
                    script.Id = await connection.QuerySingleAsync<int>($@"SELECT 1 + COALESCE(MAX(Id), 0) FROM __TWISQLScript__ WHERE ProjectId = {script.ProjectId}");
                    // A ScriptOrder of 0 means "append". It is numbered within the same project
                    // and ScriptType: if that type has orders 1 and 3, the new script gets 4. A
                    // non-zero ScriptOrder is stored as given.
                    if (script.ScriptOrder == 0)
                    {
                        script.ScriptOrder = await connection.QuerySingleAsync<int>($@"SELECT 1 + COALESCE(MAX(ScriptOrder), 0) FROM __TWISQLScript__ WHERE ProjectId = {script.ProjectId} AND ScriptType = {(int)script.ScriptType}");
                    }

                    // Description is bound with null replaced by an empty string, while SQL is
                    // bound as it stands; the numeric, enum and boolean columns are formatted into
                    // the statement.
                    await connection.ExecuteAsync($@"INSERT INTO  __TWISQLScript__ ( 
                                        [ProjectId],
	                                    [Id],
	                                    [ScriptType],
	                                    [SpecialType],
	                                    [ScriptOrder],
	                                    [SQL],
	                                    [Description],
                                        Ignorable) VALUES (
                                        {script.ProjectId},  -- ProjectId
                                        {script.Id},  -- Id
                                        {(int)script.ScriptType},  -- ScriptType
                                        {(int)script.SpecialType},  -- SpecialType
                                        {script.ScriptOrder},  -- ScriptOrder
                                        @Sql,  -- SQL
                                        @Description, -- Description
                                        {(script.Ignorable ? 1 : 0)} --Ignorable
                                       )", new Dapper.DynamicParameters(new { Sql = script.SQL, Description = script.Description ?? "" }));

                    // The same model is returned with its assigned Id and ScriptOrder filled in,
                    // so the caller can see the values the database received.
                    return new LanlafenServiceResult<TWISQLScript>(script, "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<TWISQLScript>(null, ex.ToString());
            }
        }

        /// <summary>
        ///     وارد کردن پارامتر های طرح
        /// </summary>
        public async Task<LanlafenServiceResult<TWIParameter>> InsertTWIParameterAsync(TWIParameter paramModel)
        {
            try
            {
                using (SqlConnection connection = SysConnection)
                {
                    await connection.OpenAsync();

                    // Parameter Ids use the same per-project rule as scripts, one more than the
                    // current maximum or 1 for the first. Parameters have no order column to fill.
                    paramModel.Id = await connection.QuerySingleAsync<int>($@"SELECT 1 + COALESCE(MAX(Id), 0) FROM __TWIParameter__ WHERE ProjectId = {paramModel.ProjectId}");
                    await connection.ExecuteAsync($@"INSERT INTO  __TWIParameter__ ( 
                                        [ProjectId],
	                                    [Id],
	                                    [Name],
	                                    [FriendlyName],
	                                    [ParameterType],
	                                    [UserChangable],
	                                    [Value]) VALUES (
                                        {paramModel.ProjectId},  -- ProjectId
                                        {paramModel.Id},  -- Id
                                        @Name, -- Name
                                        @FriendlyName, -- FriendlyName
                                        {(int)paramModel.ParameterType},  -- ParameterType
                                        {(paramModel.UserChangable ? 1 : 0)},  -- UserChangable
                                        @Value -- Value
                                       )", new { Name = paramModel.Name ?? "", FriendlyName = paramModel.FriendlyName ?? "", Value = paramModel.Value ?? "" });
                    // The returned model carries the new Id; its Name, FriendlyName and Value are
                    // unchanged, even though nulls were stored as empty strings.
                    return new LanlafenServiceResult<TWIParameter>(paramModel, "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<TWIParameter>(null, ex.ToString());
            }
        }


        /// <summary>
        ///     بروز رسانی متن های تغییراتی که در طرح داده شده است
        /// </summary>
        public async Task<LanlafenServiceResult<bool>> UpdateTWISQLScriptAsync(TWISQLScript script)
        {
            try
            {
                using (SqlConnection connection = SysConnection)
                {
                    await connection.OpenAsync();

                    // ProjectId and Id appear only in the WHERE clause, so a script cannot be
                    // moved between projects or renumbered here. Success is reported even when no
                    // row matched.
                    await connection.ExecuteAsync($@"UPDATE __TWISQLScript__ SET 
                                        [ScriptType] = {(int)script.ScriptType}, 
	                                    [SpecialType] = {(int)script.SpecialType}, 
	                                    [ScriptOrder] = {script.ScriptOrder}, 
	                                    [SQL] = @Sql,
	                                    [Ignorable] = {(script.Ignorable ? 1 : 0)},
	                                    [Description] = @Description
                                        WHERE 
                                        [ProjectId] = {script.ProjectId}
                                         AND [Id] = {script.Id}", new Dapper.DynamicParameters(new { Sql = script.SQL, Description = script.Description ?? "" }));

                    return new LanlafenServiceResult<bool>(true, "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<bool>(false, ex.ToString());
            }
        }


        /// <summary>
        ///     بروز رسانی پارامتر های طرح
        /// </summary>
        public async Task<LanlafenServiceResult<bool>> UpdateTWIParameterAsync(TWIParameter paramModel)
        {
            try
            {
                using (SqlConnection connection = SysConnection)
                {
                    await connection.OpenAsync();

                    // Every editable parameter column is rewritten from the model, with null Name,
                    // Value and FriendlyName stored as empty strings. A model that matches no row
                    // still yields true.
                    await connection.ExecuteAsync($@"UPDATE __TWIParameter__ SET 
                                        [Name] = @Name, 
	                                    [ParameterType] = {(int)paramModel.ParameterType}, 
	                                    [UserChangable] = {(paramModel.UserChangable ? 1 : 0)}, 
	                                    [Value] = @Value, 
	                                    [FriendlyName] = @FriendlyName
                                        WHERE 
                                        [ProjectId] = {paramModel.ProjectId}
                                         AND [Id] = {paramModel.Id}", new { Name = paramModel.Name ?? "", Value = paramModel.Value ?? "", FriendlyName = paramModel.FriendlyName ?? "" });

                    return new LanlafenServiceResult<bool>(true, "");
                }
            }
            catch (Exception ex)
            {
                return new LanlafenServiceResult<bool>(false, ex.ToString());
            }
        }
    }
}
