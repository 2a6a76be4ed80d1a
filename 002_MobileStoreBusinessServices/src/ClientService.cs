/*
 * Wraps the unit of work's client repository. Each write is followed by `SaveChangesAsync`, and
 * receivables are clients whose `Solde` is greater than zero.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Interfaces;

namespace MobileStore.Business.Services
{
    public class ClientService
    {
        private readonly IUnitOfWork _uow;
        public ClientService(IUnitOfWork uow) { _uow = uow; }

        public async Task<IEnumerable<Client>> GetAllAsync() => await _uow.Clients.GetAllActiveAsync();
        public async Task<Client?> GetByIdAsync(int id) => await _uow.Clients.GetByIdAsync(id);

        /// <summary>
        /// Returns the same instance that was added, after the save.
        /// </summary>
        public async Task<Client> CreateAsync(Client client)
        {
            await _uow.Clients.AddAsync(client);
            await _uow.SaveChangesAsync();
            return client;
        }

        public async Task UpdateAsync(Client client)
        {
            await _uow.Clients.UpdateAsync(client);
            await _uow.SaveChangesAsync();
        }

        /// <summary>
        /// Substring match on Nom, Prenom (case ignored) or Telephone; null Prenom or Telephone is checked first.
        /// </summary>
        public async Task<IEnumerable<Client>> SearchAsync(string terme)
            => await _uow.Clients.FindAsync(c => c.Nom.ToLower().Contains(terme.ToLower()) || (c.Prenom != null && c.Prenom.ToLower().Contains(terme.ToLower())) || (c.Telephone != null && c.Telephone.Contains(terme)));

        // Créances
        public async Task<IEnumerable<Client>> GetClientsAvecCreancesAsync()
            => await _uow.Clients.FindAsync(c => c.Solde > 0);

        /// <summary>
        /// Only positive balances are summed, so a credit balance does not reduce the total;
        /// balances of 100 and -40 give 100.
        /// </summary>
        public async Task<decimal> GetTotalCreancesAsync()
        {
            var clients = await GetClientsAvecCreancesAsync();
            return clients.Sum(c => c.Solde);
        }
    }
}
