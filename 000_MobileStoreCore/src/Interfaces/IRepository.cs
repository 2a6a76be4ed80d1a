/*
 * The contract each repository fulfils for a BaseEntity type: reads by id, predicate or page,
 * counts, and writes. In Repository the writes only stage changes until
 * IUnitOfWork.SaveChangesAsync.
 */
using System.Linq.Expressions;
using MobileStore.Core.Entities;

namespace MobileStore.Core.Interfaces;

/// <summary>Accès générique à un ensemble d'entités ; "actif" = non supprimé logiquement.</summary>
public interface IRepository<T> where T : BaseEntity
{
    Task<T?> GetByIdAsync(int id);
    Task<IEnumerable<T>> GetAllActiveAsync();
    Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> predicate);
    Task<T?> FirstOrDefaultAsync(Expression<Func<T, bool>> predicate);
    Task<bool> ExistsAsync(Expression<Func<T, bool>> predicate);
    Task<int> CountAsync(Expression<Func<T, bool>>? predicate = null);
    /// <summary>
    /// In Repository, pages start at 1: page 3 with a size of 20 skips 40 rows.
    /// </summary>
    Task<IEnumerable<T>> GetPagedAsync<TKey>(int page, int pageSize, Expression<Func<T, bool>>? predicate,
        Expression<Func<T, TKey>> orderBy, bool descending = false);
    Task AddAsync(T entity);
    Task UpdateAsync(T entity);
    Task SoftDeleteAsync(int id);
}
