/*
 * Maps the store's entities to database tables through Entity Framework Core and builds the model
 * in one pass in OnModelCreating. Each entity block declares indexes (unique ones on document
 * numbers and keys), a query filter that hides rows whose EstSupprime flag is set, relationships
 * with an explicit delete behaviour, and in-memory properties that get no column. SeedData then
 * adds fixed reference rows to the model. The DbSet properties only expose those configured types
 * to callers, and every query through them passes the filters set here.
 */
using Microsoft.EntityFrameworkCore;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;

namespace MobileStore.Data.Context
{
    public class MobileStoreDbContext : DbContext
    {
        /// <summary>
        /// This is the only constructor, so a caller must supply options that name the database
        /// provider and connection before any set or query can be used.
        /// </summary>
        public MobileStoreDbContext(DbContextOptions<MobileStoreDbContext> options)
            : base(options) { }

        // ===== DbSets =====
        public DbSet<Article> Articles => Set<Article>();
        /// <summary>
        /// Each set is an expression-bodied call to Set&lt;T&gt;(), so there is no setter to assign
        /// and every access returns the set bound to this same context instance and its change
        /// tracker.
        /// </summary>
        public DbSet<Categorie> Categories => Set<Categorie>();
        public DbSet<Marque> Marques => Set<Marque>();
        public DbSet<ArticleIMEI> ArticleIMEIs => Set<ArticleIMEI>();
        public DbSet<Fournisseur> Fournisseurs => Set<Fournisseur>();
        public DbSet<CommandeFournisseur> CommandesFournisseurs => Set<CommandeFournisseur>();
        public DbSet<LigneCommandeFournisseur> LignesCommandeFournisseur => Set<LigneCommandeFournisseur>();
        public DbSet<Reception> Receptions => Set<Reception>();
        public DbSet<LigneReception> LignesReception => Set<LigneReception>();
        public DbSet<Client> Clients => Set<Client>();
        public DbSet<Vente> Ventes => Set<Vente>();
        public DbSet<LigneVente> LignesVente => Set<LigneVente>();
        public DbSet<Paiement> Paiements => Set<Paiement>();
        public DbSet<Reparation> Reparations => Set<Reparation>();
        public DbSet<PieceReparation> PiecesReparation => Set<PieceReparation>();
        public DbSet<MouvementStock> MouvementsStock => Set<MouvementStock>();
        public DbSet<Inventaire> Inventaires => Set<Inventaire>();
        public DbSet<LigneInventaire> LignesInventaire => Set<LigneInventaire>();
        public DbSet<Transfert> Transferts => Set<Transfert>();
        public DbSet<LigneTransfert> LignesTransfert => Set<LigneTransfert>();
        public DbSet<Utilisateur> Utilisateurs => Set<Utilisateur>();
        /// <summary>
        /// Audit rows get no soft-delete filter below, so queries on this set return every stored
        /// row.
        /// </summary>
        public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
        /// <summary>
        /// Settings are key/value text rows seeded further down; numeric settings such as the tax
        /// rate are stored as strings and must be parsed by their readers.
        /// </summary>
        public DbSet<Parametre> Parametres => Set<Parametre>();
        public DbSet<Depense> Depenses => Set<Depense>();

        // ===== Configuration du modèle =====
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Runs the base configuration first so the entity rules that follow are applied on top
            // of it.
            base.OnModelCreating(modelBuilder);

            // ===== ARTICLE =====
            modelBuilder.Entity<Article>(e =>
            {
                // The unique index also covers soft-deleted rows, because the database ignores the
                // query filter. A reference kept by a deleted article therefore still blocks a new
                // article using it, and the clash shows up as a failure on SaveChanges.
                e.HasIndex(a => a.Reference).IsUnique();
                // Barcode and designation indexes are not unique: they speed up lookups, but two
                // articles may share a value.
                e.HasIndex(a => a.CodeBarres);
                e.HasIndex(a => a.Designation);

                // Filtre global soft delete
                e.HasQueryFilter(a => !a.EstSupprime);

                // Relations
                e.HasOne(a => a.Categorie)
                 .WithMany(c => c.Articles)
                 .HasForeignKey(a => a.CategorieId)
                 .OnDelete(DeleteBehavior.Restrict);

                // Delete behaviours fire only when a row is really removed. Setting EstSupprime is
                // an update and triggers none of them. Here removing a brand clears MarqueId on
                // its articles, whereas the category link above is Restrict and refuses the delete
                // while any article still points to it.
                e.HasOne(a => a.Marque)
                 .WithMany(m => m.Articles)
                 .HasForeignKey(a => a.MarqueId)
                 .OnDelete(DeleteBehavior.SetNull);

                // Removing a supplier keeps its articles and only clears their principal-supplier
                // link.
                e.HasOne(a => a.FournisseurPrincipal)
                 .WithMany(f => f.ArticlesFournis)
                 .HasForeignKey(a => a.FournisseurPrincipalId)
                 .OnDelete(DeleteBehavior.SetNull);

                // Ignorer les calculées
                e.Ignore(a => a.PrixVenteTTC);
                // Ignored properties have no column, so they can be read in memory but cannot
                // appear in a query that the database must evaluate.
                e.Ignore(a => a.Marge);
                e.Ignore(a => a.TauxMarge);
            });

            // ===== CATEGORIE =====
            modelBuilder.Entity<Categorie>(e =>
            {
                // The filter also applies when categories are loaded as navigations, so a
                // soft-deleted category is hidden there as well.
                e.HasQueryFilter(c => !c.EstSupprime);

                // Self-reference for the category tree, where a null ParentId marks a top-level
                // category (seed rows 1 to 4 and 10). Restrict means a parent cannot be
                // hard-deleted while subcategories still point to it.
                e.HasOne(c => c.Parent)
                 .WithMany(c => c.SousCategories)
                 .HasForeignKey(c => c.ParentId)
                 .OnDelete(DeleteBehavior.Restrict);
            });

            // ===== MARQUE =====
            modelBuilder.Entity<Marque>(e =>
            {
                e.HasQueryFilter(m => !m.EstSupprime);
                // A brand name can exist only once, including among soft-deleted brands.
                e.HasIndex(m => m.Nom).IsUnique();
            });

            // ===== ARTICLE IMEI =====
            modelBuilder.Entity<ArticleIMEI>(e =>
            {
                // Each IMEI number is stored once across all rows, soft-deleted ones included.
                e.HasIndex(i => i.NumeroIMEI).IsUnique();
                e.HasQueryFilter(i => !i.EstSupprime);

                // An article that still has IMEI rows cannot be hard-deleted.
                e.HasOne(i => i.Article)
                 .WithMany(a => a.IMEIs)
                 .HasForeignKey(i => i.ArticleId)
                 .OnDelete(DeleteBehavior.Restrict);

                // Removing a client keeps the device record and only clears its owner.
                e.HasOne(i => i.Client)
                 .WithMany(c => c.AppareilsPossedes)
                 .HasForeignKey(i => i.ClientId)
                 .OnDelete(DeleteBehavior.SetNull);
            });

            // ===== FOURNISSEUR =====
            modelBuilder.Entity<Fournisseur>(e =>
            {
                e.HasQueryFilter(f => !f.EstSupprime);
                // The company-name index speeds up searches but does not enforce uniqueness.
                e.HasIndex(f => f.RaisonSociale);
            });

            // ===== COMMANDE FOURNISSEUR =====
            modelBuilder.Entity<CommandeFournisseur>(e =>
            {
                e.HasIndex(c => c.NumeroCommande).IsUnique();
                e.HasQueryFilter(c => !c.EstSupprime);

                // A supplier with orders cannot be hard-deleted.
                e.HasOne(c => c.Fournisseur)
                 .WithMany(f => f.Commandes)
                 .HasForeignKey(c => c.FournisseurId)
                 .OnDelete(DeleteBehavior.Restrict);

                // WithMany() with no argument gives the user type no collection of orders, so the
                // relationship is navigable only from the order side; the same pattern recurs for
                // the other user links below.
                e.HasOne(c => c.Utilisateur)
                 .WithMany()
                 .HasForeignKey(c => c.UtilisateurId)
                 .OnDelete(DeleteBehavior.Restrict);
            });

            // ===== LIGNE COMMANDE FOURNISSEUR =====
            modelBuilder.Entity<LigneCommandeFournisseur>(e =>
            {
                e.HasQueryFilter(l => !l.EstSupprime);

                // Hard-deleting an order removes its lines with it.
                e.HasOne(l => l.CommandeFournisseur)
                 .WithMany(c => c.Lignes)
                 .HasForeignKey(l => l.CommandeFournisseurId)
                 .OnDelete(DeleteBehavior.Cascade);

                // An article named on any order line cannot be hard-deleted.
                e.HasOne(l => l.Article)
                 .WithMany(a => a.LignesCommande)
                 .HasForeignKey(l => l.ArticleId)
                 .OnDelete(DeleteBehavior.Restrict);

                e.Ignore(l => l.MontantLigne);
            });

            // ===== RECEPTION =====
            modelBuilder.Entity<Reception>(e =>
            {
                e.HasIndex(r => r.NumeroReception).IsUnique();
                e.HasQueryFilter(r => !r.EstSupprime);

                // The cascade on order lines does not help while receptions exist: this Restrict
                // blocks deleting an order that any reception references, and so its lines stay
                // too.
                e.HasOne(r => r.CommandeFournisseur)
                 .WithMany(c => c.Receptions)
                 .HasForeignKey(r => r.CommandeFournisseurId)
                 .OnDelete(DeleteBehavior.Restrict);

                e.HasOne(r => r.Utilisateur)
                 .WithMany()
                 .HasForeignKey(r => r.UtilisateurId)
                 .OnDelete(DeleteBehavior.Restrict);
            });

            // ===== LIGNE RECEPTION =====
            modelBuilder.Entity<LigneReception>(e =>
            {
                e.HasQueryFilter(l => !l.EstSupprime);

                // Reception lines live and die with their reception.
                e.HasOne(l => l.Reception)
                 .WithMany(r => r.Lignes)
                 .HasForeignKey(l => l.ReceptionId)
                 .OnDelete(DeleteBehavior.Cascade);
            });

            // ===== CLIENT =====
            modelBuilder.Entity<Client>(e =>
            {
                e.HasQueryFilter(c => !c.EstSupprime);
                // Phone and surname indexes serve client searches and allow duplicates.
                e.HasIndex(c => c.Telephone);
                e.HasIndex(c => c.Nom);
                // NomComplet is built in memory and has no column.
                e.Ignore(c => c.NomComplet);
            });

            // ===== VENTE =====
            modelBuilder.Entity<Vente>(e =>
            {
                e.HasIndex(v => v.NumeroFacture).IsUnique();
                e.HasQueryFilter(v => !v.EstSupprime);

                // Removing a client keeps that client's sales and only clears their ClientId. The
                // repair link below is Restrict, though, so a client with both sales and repairs
                // cannot be hard-deleted at all.
                e.HasOne(v => v.Client)
                 .WithMany(c => c.Ventes)
                 .HasForeignKey(v => v.ClientId)
                 .OnDelete(DeleteBehavior.SetNull);

                // A user recorded as seller on any sale cannot be hard-deleted.
                e.HasOne(v => v.Vendeur)
                 .WithMany()
                 .HasForeignKey(v => v.VendeurId)
                 .OnDelete(DeleteBehavior.Restrict);

                // MontantRestant has no column, so outstanding balances cannot be filtered or
                // sorted in the database.
                e.Ignore(v => v.MontantRestant);
            });

            // ===== LIGNE VENTE =====
            modelBuilder.Entity<LigneVente>(e =>
            {
                e.HasQueryFilter(l => !l.EstSupprime);

                // Sale lines cascade with their sale, while the payments configured below only
                // lose their VenteId, so payment rows outlive a deleted sale.
                e.HasOne(l => l.Vente)
                 .WithMany(v => v.Lignes)
                 .HasForeignKey(l => l.VenteId)
                 .OnDelete(DeleteBehavior.Cascade);

                // An article that appears on any sale line cannot be hard-deleted.
                e.HasOne(l => l.Article)
                 .WithMany(a => a.LignesVente)
                 .HasForeignKey(l => l.ArticleId)
                 .OnDelete(DeleteBehavior.Restrict);

                // Removing an IMEI row clears the link on the sale line but keeps the line itself.
                e.HasOne(l => l.IMEI)
                 .WithMany()
                 .HasForeignKey(l => l.IMEIId)
                 .OnDelete(DeleteBehavior.SetNull);

                // Line amounts are computed in memory and stored nowhere.
                e.Ignore(l => l.MontantHT);
                e.Ignore(l => l.MontantTTC);
            });

            // ===== PAIEMENT =====
            modelBuilder.Entity<Paiement>(e =>
            {
                // Payment numbers are unique across all rows, soft-deleted ones included.
                e.HasIndex(p => p.NumeroPaiement).IsUnique();
                e.HasQueryFilter(p => !p.EstSupprime);

                e.HasOne(p => p.Vente)
                 .WithMany(v => v.Paiements)
                 .HasForeignKey(p => p.VenteId)
                 .OnDelete(DeleteBehavior.SetNull);

                e.HasOne(p => p.Utilisateur)
                 .WithMany()
                 .HasForeignKey(p => p.UtilisateurId)
                 .OnDelete(DeleteBehavior.Restrict);
            });

            // ===== REPARATION =====
            modelBuilder.Entity<Reparation>(e =>
            {
                // Repair file numbers must be unique across all rows.
                e.HasIndex(r => r.NumeroDossier).IsUnique();
                e.HasQueryFilter(r => !r.EstSupprime);

                e.HasOne(r => r.Client)
                 .WithMany(c => c.Reparations)
                 .HasForeignKey(r => r.ClientId)
                 .OnDelete(DeleteBehavior.Restrict);

                // Removing the technician leaves the repair in place with no technician assigned.
                e.HasOne(r => r.Technicien)
                 .WithMany()
                 .HasForeignKey(r => r.TechnicienId)
                 .OnDelete(DeleteBehavior.SetNull);

                // Removing the device's IMEI row keeps the repair and clears its link.
                e.HasOne(r => r.IMEI)
                 .WithMany(i => i.Reparations)
                 .HasForeignKey(r => r.IMEIId)
                 .OnDelete(DeleteBehavior.SetNull);

                // CoutTotal is derived in memory and has no column.
                e.Ignore(r => r.CoutTotal);
            });

            // ===== PIECE REPARATION =====
            modelBuilder.Entity<PieceReparation>(e =>
            {
                e.HasQueryFilter(p => !p.EstSupprime);

                // Parts used on a repair are removed together with it.
                e.HasOne(p => p.Reparation)
                 .WithMany(r => r.PiecesUtilisees)
                 .HasForeignKey(p => p.ReparationId)
                 .OnDelete(DeleteBehavior.Cascade);
            });

            // ===== MOUVEMENT STOCK =====
            modelBuilder.Entity<MouvementStock>(e =>
            {
                e.HasQueryFilter(m => !m.EstSupprime);
                // This index helps date-range queries over stock movements.
                e.HasIndex(m => m.DateMouvement);

                // An article with any stock movement cannot be hard-deleted, so movement history
                // keeps its article.
                e.HasOne(m => m.Article)
                 .WithMany(a => a.Mouvements)
                 .HasForeignKey(m => m.ArticleId)
                 .OnDelete(DeleteBehavior.Restrict);

                e.HasOne(m => m.Utilisateur)
                 .WithMany()
                 .HasForeignKey(m => m.UtilisateurId)
                 .OnDelete(DeleteBehavior.Restrict);
            });

            // ===== INVENTAIRE =====
            modelBuilder.Entity<Inventaire>(e =>
            {
                // Each inventory count needs a number of its own.
                e.HasIndex(i => i.NumeroInventaire).IsUnique();
                e.HasQueryFilter(i => !i.EstSupprime);

                e.HasOne(i => i.Utilisateur)
                 .WithMany()
                 .HasForeignKey(i => i.UtilisateurId)
                 .OnDelete(DeleteBehavior.Restrict);
            });

            // ===== LIGNE INVENTAIRE =====
            modelBuilder.Entity<LigneInventaire>(e =>
            {
                e.HasQueryFilter(l => !l.EstSupprime);

                // Count lines are removed with their inventory.
                e.HasOne(l => l.Inventaire)
                 .WithMany(i => i.Lignes)
                 .HasForeignKey(l => l.InventaireId)
                 .OnDelete(DeleteBehavior.Cascade);

                // Ecart has no column and is evaluated in memory only.
                e.Ignore(l => l.Ecart);
            });

            // ===== TRANSFERT =====
            modelBuilder.Entity<Transfert>(e =>
            {
                // Transfer numbers are unique, including among soft-deleted transfers.
                e.HasIndex(t => t.NumeroTransfert).IsUnique();
                e.HasQueryFilter(t => !t.EstSupprime);

                // A user who requested a transfer cannot be hard-deleted.
                e.HasOne(t => t.Demandeur)
                 .WithMany()
                 .HasForeignKey(t => t.DemandeurId)
                 .OnDelete(DeleteBehavior.Restrict);
            });

            // ===== LIGNE TRANSFERT =====
            modelBuilder.Entity<LigneTransfert>(e =>
            {
                e.HasQueryFilter(l => !l.EstSupprime);

                // Transfer lines cascade with their transfer.
                e.HasOne(l => l.Transfert)
                 .WithMany(t => t.Lignes)
                 .HasForeignKey(l => l.TransfertId)
                 .OnDelete(DeleteBehavior.Cascade);
            });

            // ===== UTILISATEUR =====
            modelBuilder.Entity<Utilisateur>(e =>
            {
                // Logins are unique across all rows, so a soft-deleted account keeps its login
                // reserved.
                e.HasIndex(u => u.Login).IsUnique();
                e.HasQueryFilter(u => !u.EstSupprime);
                e.Ignore(u => u.NomComplet);
            });

            // ===== AUDIT LOG =====
            modelBuilder.Entity<AuditLog>(e =>
            {
                // Date and table-name indexes support audit filtering. With no query filter, this
                // entity has no soft delete.
                e.HasIndex(a => a.DateAction);
                e.HasIndex(a => a.TableConcernee);
            });

            // ===== PARAMETRE =====
            modelBuilder.Entity<Parametre>(e =>
            {
                // Each setting key may appear only once, and the seeded keys below are all
                // distinct.
                e.HasIndex(p => p.Cle).IsUnique();
            });

            // ===== DEPENSE =====
            modelBuilder.Entity<Depense>(e =>
            {
                // Expense numbers are unique; the date and category indexes below only speed
                // lookups.
                e.HasIndex(d => d.NumeroDepense).IsUnique();
                e.HasQueryFilter(d => !d.EstSupprime);

                e.HasIndex(d => d.DateDepense);
                e.HasIndex(d => d.Categorie);

                // A user who recorded expenses cannot be hard-deleted.
                e.HasOne(d => d.Utilisateur)
                 .WithMany()
                 .HasForeignKey(d => d.UtilisateurId)
                 .OnDelete(DeleteBehavior.Restrict);
            });

            // ===== DONNÉES INITIALES =====
            SeedData(modelBuilder);
        }

        /// <summary>
        /// HasData rows become part of the model, so migrations insert them, and changing a value
        /// here changes the model and calls for a new migration. The key Ids are set explicitly
        /// because HasData needs them. Subcategories 5 to 9 point by ParentId to Ids 3 and 4
        /// declared in the same call. Ordre numbers siblings from 1 within each parent. EstSupprime
        /// is never set, so it keeps the bool default false and the seeded rows pass the query
        /// filters. The seed adds ten brands, fifteen settings stored as text, and one
        /// administrator account.
        /// </summary>
        private void SeedData(ModelBuilder modelBuilder)
        {
            // Catégories par défaut
            modelBuilder.Entity<Categorie>().HasData(
                new Categorie { Id = 1, Nom = "Smartphones", Ordre = 1 },
                new Categorie { Id = 2, Nom = "Tablettes", Ordre = 2 },
                new Categorie { Id = 3, Nom = "Accessoires", Ordre = 3 },
                new Categorie { Id = 4, Nom = "Pièces détachées", Ordre = 4 },
                new Categorie { Id = 5, Nom = "Chargeurs & Câbles", ParentId = 3, Ordre = 1 },
                new Categorie { Id = 6, Nom = "Coques & Protections", ParentId = 3, Ordre = 2 },
                new Categorie { Id = 7, Nom = "Écouteurs & Audio", ParentId = 3, Ordre = 3 },
                new Categorie { Id = 8, Nom = "Écrans", ParentId = 4, Ordre = 1 },
                new Categorie { Id = 9, Nom = "Batteries", ParentId = 4, Ordre = 2 },
                new Categorie { Id = 10, Nom = "Montres connectées", Ordre = 5 }
            );

            // Marques populaires
            modelBuilder.Entity<Marque>().HasData(
                new Marque { Id = 1, Nom = "Apple", Pays = "États-Unis" },
                new Marque { Id = 2, Nom = "Samsung", Pays = "Corée du Sud" },
                new Marque { Id = 3, Nom = "Xiaomi", Pays = "Chine" },
                new Marque { Id = 4, Nom = "Huawei", Pays = "Chine" },
                new Marque { Id = 5, Nom = "Oppo", Pays = "Chine" },
                new Marque { Id = 6, Nom = "Tecno", Pays = "Chine" },
                new Marque { Id = 7, Nom = "Infinix", Pays = "Chine" },
                new Marque { Id = 8, Nom = "Itel", Pays = "Chine" },
                new Marque { Id = 9, Nom = "Nokia", Pays = "Finlande" },
                new Marque { Id = 10, Nom = "Realme", Pays = "Chine" }
            );

            // Paramètres par défaut
            modelBuilder.Entity<Parametre>().HasData(
                new Parametre { Id = 1, Cle = "NomBoutique", Valeur = "Mobile Store", Groupe = "Boutique" },
                new Parametre { Id = 2, Cle = "AdresseBoutique", Valeur = "Abidjan, Côte d'Ivoire", Groupe = "Boutique" },
                new Parametre { Id = 3, Cle = "TelephoneBoutique", Valeur = "+225 XX XX XX XX XX", Groupe = "Boutique" },
                new Parametre { Id = 4, Cle = "EmailBoutique", Valeur = "contact@boutique.example", Groupe = "Boutique" },
                new Parametre { Id = 5, Cle = "Devise", Valeur = "FCFA", Groupe = "Finance" },
                new Parametre { Id = 6, Cle = "TauxTVA", Valeur = "18", Groupe = "Finance" },
                new Parametre { Id = 7, Cle = "MethodeValorisation", Valeur = "CUMP", Groupe = "Stock" },
                new Parametre { Id = 8, Cle = "PrefixeFacture", Valeur = "FAC", Groupe = "Numerotation" },
                new Parametre { Id = 9, Cle = "PrefixeCommande", Valeur = "CMD", Groupe = "Numerotation" },
                new Parametre { Id = 10, Cle = "PrefixeReception", Valeur = "REC", Groupe = "Numerotation" },
                new Parametre { Id = 11, Cle = "PrefixeReparation", Valeur = "REP", Groupe = "Numerotation" },
                new Parametre { Id = 12, Cle = "SeuilAlerteBas", Valeur = "5", Groupe = "Stock" },
                new Parametre { Id = 13, Cle = "JoursStockDormant", Valeur = "90", Groupe = "Stock" },
                new Parametre { Id = 14, Cle = "MaxTentativesLogin", Valeur = "5", Groupe = "Securite" },
                new Parametre { Id = 15, Cle = "TimeoutSessionMinutes", Valeur = "30", Groupe = "Securite" }
            );

            // Admin par défaut, sans mot de passe : chaque installation lui donne le sien
            modelBuilder.Entity<Utilisateur>().HasData(
                new Utilisateur
                {
                    Id = 1,
                    Nom = "Administrateur",
                    Prenom = "Système",
                    Login = "admin",
                    MotDePasseHash = "",
                    Role = RoleUtilisateur.Administrateur,
                    EstActif = true
                }
            );
        }
    }
}
