using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using MobileStore.Core.Entities;
using MobileStore.Core.Interfaces;
using MobileStore.Data.Context;

namespace MobileStore.Data.Repositories;

/// <summary>
/// Dépôt EF Core d'une entité. Les navigations simples (Article.Categorie, Vente.Client…) sont
/// chargées avec l'entité ; "actif" veut dire non supprimé logiquement. FindAsync rend aussi les
/// supprimés : le prédicat de l'appelant les écarte ou non (!x.EstSupprime).
/// </summary>
public class Repository<T> : IRepository<T> where T : BaseEntity
{
    protected readonly MobileStoreDbContext _context;
    protected readonly DbSet<T> _set;

    public Repository(MobileStoreDbContext context)
    {
        _context = context;
        _set = context.Set<T>();
    }

    /// <param name="sansFiltres">Lève les filtres de suppression logique, de l'entité et de ses
    /// navigations : les mouvements d'un article supprimé restent chargés avec lui.</param>
    protected IQueryable<T> Query(bool sansFiltres = false)
    {
        IQueryable<T> query = sansFiltres ? _set.IgnoreQueryFilters() : _set;
        foreach (var nav in _context.Model.FindEntityType(typeof(T)).GetNavigations().Where(n => !n.IsCollection()))
            query = query.Include(nav.Name);
        return query;
    }

    public async Task<T?> GetByIdAsync(int id)
        => await Query().FirstOrDefaultAsync(e => e.Id == id);

    public async Task<IEnumerable<T>> GetAllActiveAsync()
        => await Query(sansFiltres: true).Where(e => !e.EstSupprime).ToListAsync();

    public async Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> predicate)
        => await Query(sansFiltres: true).Where(predicate).ToListAsync();

    public async Task<T?> FirstOrDefaultAsync(Expression<Func<T, bool>> predicate)
        => await Query().FirstOrDefaultAsync(predicate);

    public async Task<bool> ExistsAsync(Expression<Func<T, bool>> predicate)
        => await _set.AnyAsync(predicate);

    public async Task<int> CountAsync(Expression<Func<T, bool>>? predicate = null)
        => predicate == null ? await _set.CountAsync() : await _set.CountAsync(predicate);

    public async Task<IEnumerable<T>> GetPagedAsync<TKey>(int page, int pageSize, Expression<Func<T, bool>>? predicate,
        Expression<Func<T, TKey>> orderBy, bool descending = false)
    {
        var query = predicate == null ? Query() : Query().Where(predicate);
        query = descending ? query.OrderByDescending(orderBy) : query.OrderBy(orderBy);
        return await query.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();
    }

    public async Task AddAsync(T entity) => await _set.AddAsync(entity);

    public Task UpdateAsync(T entity)
    {
        entity.DateModification = DateTime.Now;
        _set.Update(entity);
        return Task.CompletedTask;
    }

    public async Task SoftDeleteAsync(int id)
    {
        var entity = await _set.FindAsync(id);
        if (entity == null) return;
        entity.EstSupprime = true;
        entity.DateModification = DateTime.Now;
    }
}
