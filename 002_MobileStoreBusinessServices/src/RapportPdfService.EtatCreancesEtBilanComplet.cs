/*
 * Builds two PDF reports with QuestPDF and returns each as a byte array. The first is a statement
 * of client receivables, with summary cards, a per-client table with a risk level and a
 * per-invoice detail table, all drawn from one list of client tuples. The second is a financial
 * statement for a period: it first computes revenue, margin, expense splits, cash received and the
 * net result, then lays them out in two columns and adds a footer. Apart from the firm name
 * fetched through CabinetFatProvider.Find and the current date, every figure comes from the
 * arguments, so the caller must filter and aggregate the data beforehand. Both reports share the
 * same page setup, header layout and color fields of the partial class.
 */
using MobileStore.Core.Entities;
using Microsoft.EntityFrameworkCore;
using MobileStore.Core.Enums;
using MobileStore.Data.Repositories;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MobileStore.Business.Services
{
    public partial class RapportPdfService
    {
        // ════════════════════════════════════════════════════════
        // ÉTAT DES CRÉANCES CLIENTS
        // ════════════════════════════════════════════════════════

        /// <summary>
        /// Génère le PDF de l'état des créances clients.
        /// Affiche la liste des clients débiteurs avec :
        /// - Total des créances par client
        /// - Jours de retard et niveau de risque
        /// - Détail des factures impayées
        /// </summary>
        public Task<byte[]> RapportCreancesClientsPdf(
            List<(
                int ClientId, string NomClient, string Telephone, string TypeClient,
                decimal TotalCreance, int NbFactures, decimal MontantTotal,
                DateTime DatePlusAncienne, int JoursRetard,
                List<(Vente Vente, decimal TotalPaye, decimal Reste, int? JoursDepuis)> Ventes
            )> creancesParClient)
        {
            // Calculs globaux
            int nbClients = creancesParClient.Count;
            // Both totals are summed over the client tuples as given, so an empty list yields zero
            // clients, zero invoices and a zero total rather than an error. NbFactures and
            // TotalCreance are taken from each tuple and are not recomputed from its Ventes list,
            // so the caller must keep them consistent.
            int nbFacturesTotal = creancesParClient.Sum(c => c.NbFactures);
            decimal totalCreances = creancesParClient.Sum(c => c.TotalCreance);
            // The currency label is fixed here, whereas the financial statement below reads it
            // from ParametresBoutique.Devise.
            string devise = "FCFA";

            // The lambdas only describe the layout; nothing is rendered until GeneratePdf is
            // called at the end of the method.
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // Same A4 size, 28-point margins and 9-point Arial default as the financial
                    // statement, so both reports share one look.
                    page.Size(PageSizes.A4);
                    page.Margin(28);
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                    // ── EN-TÊTE ─────────────────────────────────
                    page.Header().Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("ÉTAT DES CRÉANCES CLIENTS")
                                    .FontSize(13).FontColor(BleuAccent);
                                // The cut-off date uses DateTime.Today, which is the same
                                // reference the detail table uses to count days, while the send
                                // stamp below also shows the current time.
                                c.Item().Text($"Arrêté au : {DateTime.Today:dd/MM/yyyy}")
                                    .FontSize(9).FontColor(Gris);
                            });

                            row.RelativeItem().AlignRight().Column(c =>
                            {
                                // If Find returns null, or returns an object whose NomCabinet is
                                // null, the fixed fallback name is printed instead.
                                c.Item().Text(CabinetFatProvider.Find()?.NomCabinet ?? "ETUDE COMPTABLE EXEMPLE")
                                    .FontSize(9).FontColor(BleuPrimaire).Italic();
                                c.Item().Text($"Envoyé le {DateTime.Now:dd/MM/yyyy HH:mm}")
                                    .FontSize(8).FontColor(Gris);
                            });
                        });

                        // Because this rule sits in the page header, QuestPDF repeats it under the
                        // title on every page of the report.
                        col.Item().PaddingVertical(6).LineHorizontal(2).LineColor(BleuPrimaire);
                    });

                    // ── CONTENU ─────────────────────────────────
                    page.Content().Column(content =>
                    {
                        // Bandeau synthèse
                        content.Item().Row(row =>
                        {
                            // Local helper that captures the enclosing row, so each call appends
                            // one equally weighted card to it. The ConstantItem(8) calls between
                            // the cards leave fixed 8-point gaps, and the four cards share the
                            // remaining width evenly.
                            void Card(string titre, string valeur, string bg, string fg)
                            {
                                row.RelativeItem().Background(bg).Padding(8).Column(c =>
                                {
                                    c.Item().Text(titre).FontSize(8).FontColor(Gris);
                                    c.Item().Text(valeur).FontSize(12).Bold().FontColor(fg);
                                });
                            }

                            // N0 formats with thousands separators and no decimals in the current
                            // culture, so 1250000 prints as something like 1,250,000 or 1 250 000.
                            Card("Total creances", $"{totalCreances:N0} {devise}", "#FEF2F2", Rouge);
                            row.ConstantItem(8);
                            Card("Clients debiteurs", $"{nbClients}", "#EFF6FF", BleuPrimaire);
                            row.ConstantItem(8);
                            Card("Factures impayees", $"{nbFacturesTotal}", "#FFF7ED", OrangeFonce);
                            row.ConstantItem(8);
                            // The Any check is required because Max throws on an empty sequence.
                            // With no debtors the card shows 0 days.
                            int maxJours = creancesParClient.Any()
                                ? creancesParClient.Max(x => x.JoursRetard) : 0;
                            // The threshold is strict: a maximum of 30 days gives a green card,
                            // while 31 days gives a red one.
                            Card("Retard max", $"{maxJours} jours",
                                maxJours > 30 ? "#FEF2F2" : "#F0FDF4",
                                maxJours > 30 ? Rouge : Vert);
                        });

                        // An empty item whose vertical padding serves as a gap between the cards
                        // and the summary table.
                        content.Item().PaddingVertical(14);

                        // ── TABLEAU RÉSUMÉ PAR CLIENT ────────────
                        content.Item().Text("RESUME PAR CLIENT")
                            .FontSize(9).Bold().FontColor(BleuPrimaire);

                        // One row per client, in the order the caller supplied the list; nothing
                        // is sorted here.
                        content.Item().PaddingTop(4).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // Relative widths are proportions of the available width. They
                                // total 8.8, so the client column gets 2.2/8.8, which is a quarter
                                // of the table.
                                columns.RelativeColumn(2.2f); // Client
                                columns.RelativeColumn(1.2f); // Téléphone
                                columns.RelativeColumn(0.8f); // Type
                                columns.RelativeColumn(0.7f); // Nb factures
                                columns.RelativeColumn(1.2f); // Créance totale
                                columns.RelativeColumn(1.1f); // Depuis
                                columns.RelativeColumn(0.7f); // Retard
                                columns.RelativeColumn(0.9f); // Niveau
                            });

                            // QuestPDF repeats a table header on each page the table spans, so
                            // long client lists keep their column titles.
                            table.Header(header =>
                            {
                                var h = TextStyle.Default.FontSize(7).Bold().FontColor(Colors.White);
                                foreach (var l in new[] {
                                    "Client","Telephone","Type","Factures",
                                    "Creance","Depuis le","Jours","Niveau"
                                })
                                    header.Cell().Background(BleuPrimaire)
                                        .Padding(4).Text(l).Style(h);
                            });

                            // Row counter used only for zebra striping: even rows are white and
                            // odd rows light grey.
                            int i = 0;
                            foreach (var c in creancesParClient)
                            {
                                string bg = i % 2 == 0 ? Colors.White : GrisClair;
                                // Amount thresholds are tested before delay. For example, 600,000
                                // owed for 5 days is CRITIQUE, 150,000 is ELEVE, 50,000 owed for
                                // 45 days is MOYEN, and 50,000 owed for 10 days is NORMAL. Delay
                                // therefore only matters below 100,000.
                                string niveau = c.TotalCreance >= 500_000 ? "CRITIQUE"
                                            : c.TotalCreance >= 100_000 ? "ELEVE"
                                            : c.JoursRetard >= 30 ? "MOYEN" : "NORMAL";
                                // Maps each level to a color. The string comparisons must match
                                // the literals assigned just above.
                                string niveauCol = niveau == "CRITIQUE" ? Rouge
                                                : niveau == "ELEVE" ? OrangeFonce
                                                : niveau == "MOYEN" ? Orange : Vert;

                                table.Cell().Background(bg).Padding(3).Text(c.NomClient).FontSize(7);
                                table.Cell().Background(bg).Padding(3).Text(c.Telephone).FontSize(7);
                                table.Cell().Background(bg).Padding(3).Text(c.TypeClient).FontSize(7);
                                table.Cell().Background(bg).Padding(3).AlignRight()
                                    .Text($"{c.NbFactures}").FontSize(7);
                                table.Cell().Background(bg).Padding(3).AlignRight()
                                    .Text($"{c.TotalCreance:N0}").FontSize(7).Bold().FontColor(Rouge);
                                table.Cell().Background(bg).Padding(3)
                                    .Text(c.DatePlusAncienne.ToString("dd/MM/yyyy")).FontSize(7);
                                // The cast gives both branches of the conditional the same Color
                                // type. The count turns red only above 30 days.
                                table.Cell().Background(bg).Padding(3).AlignRight()
                                    .Text($"{c.JoursRetard}").FontSize(7)
                                    .FontColor(c.JoursRetard > 30 ? (Color)Rouge : Colors.Black);
                                table.Cell().Background(bg).Padding(3)
                                    .Text(niveau).FontSize(7).Bold().FontColor(niveauCol);
                                // Incremented after all eight cells so that the next client's row
                                // picks the other background.
                                i++;
                            }
                        });

                        // ── TABLEAU DÉTAIL FACTURES IMPAYÉES ────
                        content.Item().PaddingTop(12).Text("DETAIL DES FACTURES IMPAYEES")
                            .FontSize(9).Bold().FontColor(BleuPrimaire);

                        // Lists every unpaid invoice of every client in one flat table, with the
                        // client's name repeated on each row.
                        content.Item().PaddingTop(4).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(1.2f); // N° Facture
                                columns.RelativeColumn(1.0f); // Date
                                columns.RelativeColumn(2.0f); // Client
                                columns.RelativeColumn(1.1f); // Total TTC
                                columns.RelativeColumn(1.1f); // Payé
                                columns.RelativeColumn(1.1f); // Reste
                                columns.RelativeColumn(0.7f); // Jours
                                columns.RelativeColumn(1.0f); // Statut
                            });

                            table.Header(header =>
                            {
                                var h = TextStyle.Default.FontSize(7).Bold().FontColor(Colors.White);
                                foreach (var l in new[] {
                                    "N. Facture","Date","Client",
                                    "Total TTC","Paye","Reste","Jours","Statut"
                                })
                                    header.Cell().Background(BleuPrimaire)
                                        .Padding(4).Text(l).Style(h);
                            });

                            // This counter is shared across all clients, so the striping runs on
                            // across client boundaries instead of restarting for each client.
                            int j = 0;
                            foreach (var c in creancesParClient)
                            {
                                // Invoices are newest first within each client, while the clients
                                // themselves keep the order of the input list.
                                foreach (var v in c.Ventes.OrderByDescending(x => x.Vente.DateVente))
                                {
                                    string bg = j % 2 == 0 ? Colors.White : GrisClair;
                                    // Days are counted from the calendar date of the sale,
                                    // ignoring its time. A sale on the 1st at 15:00 shows 10 days
                                    // when the report runs on the 11th.
                                    var jours = (DateTime.Today - v.Vente.DateVente.Date).Days;
                                    // Only the amount paid decides the status: zero or less gives
                                    // Non paye, and any positive payment gives Partiel. Reste is
                                    // not consulted.
                                    string statutFacture = v.TotalPaye <= decimal.Zero
                                        ? "Non paye" : "Partiel";
                                    var statCol = v.TotalPaye <= decimal.Zero ? Rouge : OrangeFonce;

                                    // A missing invoice number prints as an empty cell instead of
                                    // failing.
                                    table.Cell().Background(bg).Padding(3)
                                        .Text(v.Vente.NumeroFacture ?? "").FontSize(7);
                                    table.Cell().Background(bg).Padding(3)
                                        .Text(v.Vente.DateVente.ToString("dd/MM/yyyy")).FontSize(7);
                                    table.Cell().Background(bg).Padding(3)
                                        .Text(c.NomClient).FontSize(7);
                                    table.Cell().Background(bg).Padding(3).AlignRight()
                                        .Text($"{v.Vente.MontantTTC:N0}").FontSize(7);
                                    // Paid amounts are shown in green and remaining amounts in
                                    // bold red, matching the colors used in the summary.
                                    table.Cell().Background(bg).Padding(3).AlignRight()
                                        .Text($"{v.TotalPaye:N0}").FontSize(7).FontColor(Vert);
                                    table.Cell().Background(bg).Padding(3).AlignRight()
                                        .Text($"{v.Reste:N0}").FontSize(7).Bold().FontColor(Rouge);
                                    table.Cell().Background(bg).Padding(3).AlignRight()
                                        .Text($"{jours}").FontSize(7);
                                    table.Cell().Background(bg).Padding(3)
                                        .Text(statutFacture).FontSize(7).Bold().FontColor(statCol);
                                    j++;
                                }
                            }
                        });
                    });
                });
            });

            // The PDF is generated synchronously on the calling thread, and the result is wrapped
            // in a completed task to fit the Task-returning signature.
            return Task.FromResult(document.GeneratePdf());
        }

        // ════════════════════════════════════════════════════════
        // BILAN FINANCIER COMPLET
        // ════════════════════════════════════════════════════════

        /// <summary>
        /// Génère le bilan financier complet :
        /// - Produits : CA TTC, CA HT, TVA, Marge brute
        /// - Charges fixes : listées par catégorie
        /// - Charges variables : listées par catégorie
        /// - Résultat net : produits - total charges
        /// - Indicateurs clés : point mort, taux de marge, rentabilité
        /// </summary>
        public async Task<byte[]> GenererBilanFinancier(
            DateTime debut, DateTime fin,
            List<LigneVente> lignesVente,
            List<Depense> depenses,
            IEnumerable<Client> clients,
            CategorieDepense[] chargesFixes,
            decimal totalChargesFixes,
            int nbArticlesStock,
            decimal valeurStock,
            decimal seuilRentabilite,
            string periodeLabel,
            ParametresBoutique p,
            List<Paiement> tousPaiements,
            List<Vente> ventesPeriode,
            bool afficherTva = false)
        {
            // ── Calculs financiers ──────────────────────────────
            decimal caTTC = ventesPeriode.Sum(v => v.MontantTTC);
            // Revenue figures come from the Vente headers in ventesPeriode, whereas the cost below
            // comes from lignesVente. The two lists must describe the same sales for the margin to
            // be meaningful.
            decimal caHT = ventesPeriode.Sum(v => v.MontantHT);
            decimal caTVA = ventesPeriode.Sum(v => v.MontantTVA);
            // Cost of goods is unit cost times quantity, summed over the lines. Three units at
            // 40,000 add 120,000.
            decimal coutMarchandises = lignesVente.Sum(l => l.CoutRevientUnitaire * l.Quantite);
            // The margin is computed on revenue excluding tax, whether or not the TVA lines are
            // displayed. With a caHT of 1,000,000 and a cost of 700,000, the margin is 300,000.
            decimal margeBrute = caHT - coutMarchandises;
            // Guarded against division by zero. The example above gives 30, and a period without
            // sales gives 0.
            decimal tauxMargeBrute = caHT > 0 ? margeBrute / caHT * 100 : 0;

            // Répartition des dépenses par catégorie
            var depensesParCategorie = depenses
                .GroupBy(d => d.Categorie)
                .Select(g => (Categorie: g.Key, Total: g.Sum(d => d.Montant)))
                .OrderByDescending(x => x.Total)
                .ToList();

            // Variable charges are all expenses whose category is not listed in chargesFixes. The
            // fixed total shown later is the totalChargesFixes argument, not a sum computed here.
            decimal totalChargesVariables = depenses
                .Where(d => !chargesFixes.Contains(d.Categorie))
                .Sum(d => d.Montant);

            // Includes both fixed and variable expenses. A margin of 300,000 with 350,000 of
            // expenses gives a result of -50,000.
            decimal totalDepenses = depenses.Sum(d => d.Montant);
            decimal resultatExploitation = margeBrute - totalDepenses;
            // Same guard as the margin rate. The example above gives -5.0 % on 1,000,000 of caHT.
            decimal tauxRentabilite = caHT > 0
                ? resultatExploitation / caHT * 100 : 0;

            // Encaissements par mode de paiement
            var encaissementsParMode = tousPaiements
                .GroupBy(p => p.ModePaiement)
                .Select(g => (Mode: g.Key, Total: g.Sum(pm => pm.Montant)))
                .OrderByDescending(x => x.Total)
                .ToList();

            // Sum of all payments passed in, whatever the mode; inside the grouping lambda above,
            // p is the payment and not the ParametresBoutique argument.
            decimal totalEncaisse = encaissementsParMode.Sum(x => x.Total);
            // Revenue including tax minus cash received. If the payments exceed revenue, the
            // result is negative and is displayed in green.
            decimal creancesClients = caTTC - totalEncaisse;

            // Nombre de ventes
            int nbArticlesVendus = lignesVente.Sum(l => l.Quantite);
            // Counts sale headers, whereas the article count above sums line quantities.
            int nbVentes = ventesPeriode.Count;

            // Unlike the receivables report, this one takes the currency from the shop settings.
            string devise = p.Devise;

            // Same page setup as the receivables report, plus a footer built by BuildFooter.
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(28);
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                    // ── EN-TÊTE ─────────────────────────────────
                    page.Header().Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                // The shop name comes from the settings object, which must
                                // therefore not be null.
                                c.Item().Text(p.NomBoutique)
                                    .FontSize(18).Bold().FontColor(BleuPrimaire);
                                c.Item().Text("BILAN FINANCIER")
                                    .FontSize(13).FontColor(BleuAccent);
                                c.Item().Text($"Periode : {periodeLabel}")
                                    .FontSize(9).FontColor(Gris);
                            });

                            row.RelativeItem().AlignRight().Column(c =>
                            {
                                c.Item().Text(CabinetFatProvider.Find()?.NomCabinet ?? "ETUDE COMPTABLE EXEMPLE")
                                    .FontSize(9).FontColor(BleuPrimaire).Italic();
                                c.Item().Text($"Edite le {DateTime.Now:dd/MM/yyyy HH:mm}")
                                    .FontSize(8).FontColor(Gris);
                            });
                        });

                        col.Item().PaddingVertical(6).LineHorizontal(2).LineColor(BleuPrimaire);
                    });

                    // ── CONTENU EN 2 COLONNES ────────────────────
                    page.Content().Column(body =>
                    {
                    // A single row split into two equal relative columns, with products and cash
                    // on the left and charges and the result on the right.
                    body.Item().Row(row =>
                    {
                        // ── COLONNE GAUCHE : PRODUITS ─────────
                        row.RelativeItem().Column(content =>
                        {
                            content.Item().Text("PRODUITS (CHIFFRE D'AFFAIRES)")
                                .FontSize(10).Bold().FontColor(BleuPrimaire);
                            content.Item().PaddingTop(6);

                            // Ligne CA TTC
                            if (afficherTva)
                            {
                                // With TVA shown, the statement prints three figures: revenue
                                // including tax, revenue excluding tax, and the tax itself.
                                content.Item().PaddingBottom(8).Row(r =>
                                {
                                    r.RelativeItem(3).Text("Chiffre d'affaires TTC");
                                    r.RelativeItem(2).AlignRight()
                                        .Text($"{caTTC:N0} {devise}").Bold().FontColor(Vert);
                                });

                                content.Item().Row(r =>
                                {
                                    r.RelativeItem(3).Text("Chiffre d'affaires HT");
                                    r.RelativeItem(2).AlignRight()
                                        .Text($"{caHT:N0} {devise}");
                                });

                                content.Item().PaddingBottom(4).Row(r =>
                                {
                                    // The rate is multiplied by 100 and trimmed to at most two
                                    // decimals, so 0.18 prints as 18 and 0.195 as 19.5.
                                    r.RelativeItem(3).Text($"  dont TVA ({p.TauxTVA * 100m:0.##}%)")
                                        .FontSize(8).FontColor(Gris);
                                    r.RelativeItem(2).AlignRight()
                                        .Text($"{caTVA:N0} {devise}")
                                        .FontSize(8).FontColor(Gris);
                                });
                            }
                            else
                            {
                                // Without TVA, a single revenue line shows the amount including
                                // tax under a neutral label, while the margin below is still based
                                // on caHT.
                                content.Item().PaddingBottom(8).Row(r =>
                                {
                                    r.RelativeItem(3).Text("Chiffre d'affaires");
                                    r.RelativeItem(2).AlignRight()
                                        .Text($"{caTTC:N0} {devise}").Bold().FontColor(Vert);
                                });
                            }

                            // The cost is printed with a leading minus sign; the stored value
                            // stays positive.
                            content.Item().Row(r =>
                            {
                                r.RelativeItem(3).Text("Cout des marchandises vendues");
                                r.RelativeItem(2).AlignRight()
                                    .Text($"- {coutMarchandises:N0} {devise}").FontColor(Rouge);
                            });

                            content.Item().PaddingVertical(4)
                                .LineHorizontal(1).LineColor(Gris);

                            // The margin is printed in green when zero or positive and in red when
                            // negative.
                            content.Item().Row(r =>
                            {
                                r.RelativeItem(3).Text("Marge brute").FontSize(10).Bold();
                                r.RelativeItem(2).AlignRight()
                                    .Text($"{margeBrute:N0} {devise}")
                                    .FontSize(10).Bold()
                                    .FontColor(margeBrute >= 0 ? Vert : Rouge);
                            });

                            // N1 keeps one decimal for the percentage, so 30 prints as 30.0.
                            content.Item().Row(r =>
                            {
                                r.RelativeItem(3).Text("Taux de marge")
                                    .FontSize(8).FontColor(Gris);
                                r.RelativeItem(2).AlignRight()
                                    .Text($"{tauxMargeBrute:N1}%")
                                    .FontSize(8).FontColor(BleuPrimaire);
                            });

                            // Encaissements
                            content.Item().PaddingTop(16).Text("ENCAISSEMENTS")
                                .FontSize(10).Bold().FontColor(BleuPrimaire);
                            content.Item().PaddingTop(6);

                            // One row per payment mode, largest total first, with the mode printed
                            // through ToString. No rows appear when there are no payments.
                            foreach (var (mode, total) in encaissementsParMode)
                            {
                                content.Item().Row(r =>
                                {
                                    r.RelativeItem(3).Text(mode.ToString());
                                    r.RelativeItem(2).AlignRight().Text($"{total:N0} {devise}");
                                });
                            }

                            content.Item().PaddingVertical(4)
                                .LineHorizontal(1).LineColor(Gris);

                            // Matches the sum of the rows listed above, since both come from the
                            // same grouping.
                            content.Item().Row(r =>
                            {
                                r.RelativeItem(3).Text("Total encaisse").Bold();
                                r.RelativeItem(2).AlignRight()
                                    .Text($"{totalEncaisse:N0} {devise}").Bold().FontColor(Vert);
                            });

                            // Shown in red only when something remains to be collected; zero or a
                            // negative value shows in green.
                            content.Item().Row(r =>
                            {
                                r.RelativeItem(3).Text("Creances clients")
                                    .FontSize(8).FontColor(Gris);
                                r.RelativeItem(2).AlignRight()
                                    .Text($"{creancesClients:N0} {devise}")
                                    .FontSize(8).FontColor(creancesClients > 0 ? Rouge : Vert);
                            });

                            // Tableau ventes
                            content.Item().PaddingTop(16).Text("NOMBRE DE VENTES ET ARTICLES")
                                .FontSize(10).Bold().FontColor(BleuPrimaire);
                            content.Item().PaddingTop(6);

                            // Both counts cover the sales and lines passed in for the period.
                            content.Item().Row(r =>
                            {
                                r.RelativeItem(3).Text("Nombre de ventes");
                                r.RelativeItem(2).AlignRight().Text($"{nbVentes}");
                            });

                            content.Item().Row(r =>
                            {
                                r.RelativeItem(3).Text("Articles vendus");
                                r.RelativeItem(2).AlignRight().Text($"{nbArticlesVendus}");
                            });
                        });

                        row.ConstantItem(24); // Séparateur

                        // ── COLONNE DROITE : CHARGES ──────────
                        row.RelativeItem().Column(content =>
                        {
                            content.Item().Text("CHARGES FIXES")
                                .FontSize(10).Bold().FontColor(Orange);
                            content.Item().PaddingTop(6);

                            // Fixed categories are drawn from the grouped list, so they keep its
                            // order, largest total first. A fixed category with no expense in the
                            // period gets no row.
                            foreach (var cat in depensesParCategorie
                                .Where(x => chargesFixes.Contains(x.Categorie)))
                            {
                                content.Item().Row(r =>
                                {
                                    r.RelativeItem(3).Text(cat.Categorie.ToString());
                                    r.RelativeItem(2).AlignRight()
                                        .Text($"{cat.Total:N0} {devise}");
                                });
                            }

                            content.Item().PaddingVertical(4)
                                .LineHorizontal(1).LineColor(Gris);

                            // Printed from the totalChargesFixes argument, so it can differ from
                            // the sum of the rows just above.
                            content.Item().Row(r =>
                            {
                                r.RelativeItem(3).Text("Total charges fixes").Bold();
                                r.RelativeItem(2).AlignRight()
                                    .Text($"{totalChargesFixes:N0} {devise}").Bold().FontColor(Orange);
                            });

                            content.Item().Row(r =>
                            {
                                r.RelativeItem(3).Text("Point mort mensuel")
                                    .FontSize(8).FontColor(Gris);
                                // decimal.MaxValue acts as a marker for a zero margin and prints
                                // as N/A. Any other value, including zero, is printed as an
                                // amount.
                                r.RelativeItem(2).AlignRight()
                                    .Text(seuilRentabilite == decimal.MaxValue
                                        ? "N/A (Marge nulle)"
                                        : $"{seuilRentabilite:N0} {devise}")
                                    .FontSize(8).FontColor(BleuPrimaire);
                            });

                            // Charges variables
                            content.Item().PaddingTop(16).Text("CHARGES VARIABLES")
                                .FontSize(10).Bold().FontColor(Orange);
                            content.Item().PaddingTop(6);

                            // This is the complement of the fixed-charge filter, so every expense
                            // category appears in exactly one of the two sections.
                            foreach (var cat in depensesParCategorie
                                .Where(x => !chargesFixes.Contains(x.Categorie)))
                            {
                                content.Item().Row(r =>
                                {
                                    r.RelativeItem(3).Text(cat.Categorie.ToString());
                                    r.RelativeItem(2).AlignRight()
                                        .Text($"{cat.Total:N0} {devise}");
                                });
                            }

                            // A thin grey rule separates the variable-charge rows from their
                            // total, mirroring the fixed-charge section above.
                            content.Item().PaddingVertical(4)
                                .LineHorizontal(1).LineColor(Gris);

                            // This total is the same filtered sum computed at the top, so it
                            // matches the rows listed above it.
                            content.Item().Row(r =>
                            {
                                r.RelativeItem(3).Text("Total charges variables").Bold();
                                r.RelativeItem(2).AlignRight()
                                    .Text($"{totalChargesVariables:N0} {devise}")
                                    .Bold().FontColor(Orange);
                            });

                            // Résultat net
                            content.Item().PaddingTop(16);
                            // The whole result block is tinted green for a profit and red for a
                            // loss; a result of exactly zero counts as a profit.
                            content.Item().Element(e =>
                            {
                                bool profit = resultatExploitation >= 0;
                                e.Background(profit ? "#F0FDF4" : "#FEF2F2")
                                    .Padding(14).Column(rc =>
                                {
                                    rc.Item().Text($"RESULTAT NET ({periodeLabel})")
                                        .FontSize(10).Bold()
                                        .FontColor(profit ? Vert : Rouge);

                                    rc.Item().PaddingTop(8).Row(r =>
                                    {
                                        r.RelativeItem(3).Text("Marge brute").FontSize(8).FontColor(Gris);
                                        // Less the expenses below, it gives the net result.
                                        r.RelativeItem(2).AlignRight()
                                            .Text($"{margeBrute:N0} {devise}")
                                            .FontSize(8).FontColor(Gris);
                                    });

                                    rc.Item().Row(r =>
                                    {
                                        // Total expenses cover both fixed and variable categories,
                                        // which is why the net result is not margin minus variable
                                        // charges alone.
                                        r.RelativeItem(3).Text("Depenses totales").FontSize(8).FontColor(Gris);
                                        r.RelativeItem(2).AlignRight()
                                            .Text($"- {totalDepenses:N0} {devise}")
                                            .FontSize(8).FontColor(Rouge);
                                    });

                                    rc.Item().PaddingTop(4).Row(r =>
                                    {
                                        r.RelativeItem(3).Text("RESULTAT NET")
                                            .FontSize(11).Bold().FontColor(profit ? Vert : Rouge);
                                        r.RelativeItem(2).AlignRight()
                                            .Text($"{resultatExploitation:N0} {devise}")
                                            .FontSize(11).Bold().FontColor(profit ? Vert : Rouge);
                                    });

                                    // Net result as a percentage of caHT, and 0 when there is no
                                    // revenue excluding tax.
                                    rc.Item().Row(r =>
                                    {
                                        r.RelativeItem(3).Text("Taux de rentabilite")
                                            .FontSize(8).FontColor(Gris);
                                        r.RelativeItem(2).AlignRight()
                                            .Text($"{tauxRentabilite:N1}%")
                                            .FontSize(8).FontColor(profit ? Vert : Rouge);
                                    });
                                });
                            });

                            // Stock
                            content.Item().PaddingTop(16).Text("DONNEES STOCKS")
                                .FontSize(10).Bold().FontColor(BleuPrimaire);
                            content.Item().PaddingTop(6);

                            // The stock figures are printed exactly as passed; nothing here
                            // recomputes them from the sale data.
                            content.Item().Row(r =>
                            {
                                r.RelativeItem(3).Text("Articles en stock");
                                r.RelativeItem(2).AlignRight().Text($"{nbArticlesStock}");
                            });

                            content.Item().Row(r =>
                            {
                                r.RelativeItem(3).Text("Valeur du stock");
                                r.RelativeItem(2).AlignRight()
                                    .Text($"{valeurStock:N0} {devise}");
                            });
                        });
                    });
                    });

                    // ── PIED DE PAGE ──────────────────────────
                    page.Footer().Element(BuildFooter);
                });
            });

            // The PDF is built synchronously. Awaiting an already completed task only satisfies
            // the async signature and does not move the work off the calling thread.
            return await Task.FromResult(document.GeneratePdf());
        }
    }
}
