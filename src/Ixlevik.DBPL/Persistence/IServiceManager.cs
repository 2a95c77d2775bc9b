using System;
using System.Collections;
using System.ComponentModel;

namespace Ixlevik.DBPL.Persistence
{
    /// <summary>
    /// It's Service for accessing DB.  
    /// It handles Save/Delete/SelectList/SelectByID/BeginTransaction/Commit/Rollback.
    /// </summary>
    public interface IServiceManager
    {
        bool UseLogicDelete { get; }
        /// <summary>
        /// Returns object, so callers must cast the result themselves.
        /// </summary>
        object Load(Type i_type, int i_id);
        object Load(Type i_type, int i_branchId, int i_version);
        void BeginTransaction();
        void Commit();
        void Rollback();
        void Save(object i_obj);
        void Delete(Type i_type, int i_id);
        void Delete(object i_obj);
        int GetCount(Type i_type, Filter i_filter);
        int GetCount(object i_parent, IList i_collection);
        int GetCount(object i_parent, IList i_collection, string i_filter);
        object GetValue(Filter i_filter);
        /// <summary>
        /// Returns a non-generic IList, so each item needs a cast; the caller supplies the page
        /// size, page number and filter.
        /// </summary>
        IList LoadList(Type i_type, int i_pageSize, int i_pageNo, Filter i_filter);
        IList LoadList(object i_parent, IList i_collection);
        void ValidatePropertiesLength(object i_obj);
    }

    /// <summary>
    /// The direction in which results of a query should be ordered
    /// </summary>
    public enum OrderDirection
    {
        /// <summary>Sort ascending with the lowest value at the top</summary>
        [Description("asc")] Ascending,
        /// <summary>Sort descending with the greatest value at the top</summary>
        [Description("desc")] Descending
    }
}
