using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace MobileStore.Data.Context
{
    /// <summary>
    /// Fabrika sinifi — EF Core migration-larin yaradilmasi ve DB update-nin icra edilmesi zamani
    /// MobileStoreDbContext-in dinamik olaraq alinmasi ucundur.
    /// Bu fayl EF-in CLI tool-lari tarafindan avtomatik tapilir ve DB baglantisi qurur.
    /// Runtime-da heç bir komponent tarafindan cagirilmaz.
    /// </summary>
    public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<MobileStoreDbContext>
    {
        /// <summary>
        /// Args are ignored, so migrations always target this fixed database.
        /// </summary>
        public MobileStoreDbContext CreateDbContext(string[] args)
        {
            var optionsBuilder = new DbContextOptionsBuilder<MobileStoreDbContext>();
            // Targets the local SQLEXPRESS instance with Windows sign-in; MultipleActiveResultSets
            // lets several readers stay open on one connection.
            optionsBuilder.UseSqlServer("Server=.\\SQLEXPRESS;Database=MobileStoreDB;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=True;");

            return new MobileStoreDbContext(optionsBuilder.Options);
        }
    }
}
