// Stand-in for the nopCommerce host (Nop.Data): an in-memory table per entity type.
using Nop.Core;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id);
        Task InsertAsync(TEntity entity);
        Task UpdateAsync(TEntity entity);
        Task DeleteAsync(TEntity entity);
    }

    public class MemoryRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly List<TEntity> _rows = new();
        private int _lastId;

        public IQueryable<TEntity> Table
        {
            get { lock (_rows) return _rows.ToList().AsQueryable(); }
        }

        public Task<TEntity> GetByIdAsync(int? id)
        {
            lock (_rows) return Task.FromResult(_rows.FirstOrDefault(row => row.Id == id));
        }

        /// <summary>
        /// Unlike nopCommerce's repository, inserting here publishes no entity-inserted event, so
        /// consumers of that event never run.
        /// </summary>
        public Task InsertAsync(TEntity entity)
        {
            lock (_rows)
            {
                entity.Id = ++_lastId;
                _rows.Add(entity);
            }
            return Task.CompletedTask;
        }

        /// <summary>Rows are kept by reference, so an update has nothing left to copy.</summary>
        public Task UpdateAsync(TEntity entity) => Task.CompletedTask;

        public Task DeleteAsync(TEntity entity)
        {
            lock (_rows) _rows.Remove(entity);
            return Task.CompletedTask;
        }
    }

    public static class AsyncQueryableExtensions
    {
        public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source) => Task.FromResult(source.FirstOrDefault());
    }
}
