/*
 * Builds a financial report PDF for the active shop over a date range and returns the path of the
 * saved file. GenererBilanFinancier resolves its services from App.Services, loads balances and
 * period records, computes every total up front, then describes the layout with QuestPDF and
 * writes the file to a folder on the desktop. The first page section covers cash and mobile-money
 * balances, savings, stock purchases, pending transfers, receivables, sales against purchases, and
 * bank fees; the second lists expenses. GenererBilanMensuel narrows the range to one calendar
 * month, while AddLine and the two Format helpers supply total rows and readable labels.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MobileStore.Business.Services;

/// <summary>
/// Genere le bilan financier en PDF professionnel.
/// </summary>
public partial class RapportPdfService
{
    /// <summary>
    /// Genere le bilan financier et retourne le chemin du fichier PDF.
    /// </summary>
    public async Task<string> GenererBilanFinancier(DateTime? dateDebut = null, DateTime? dateFin = null)
    {
        // Each bound defaults on its own: with no arguments the range runs from the same day one
        // month back up to today, and passing only dateFin still starts one month before today,
        // not one month before dateFin.
        var dd = dateDebut ?? DateTime.Today.AddMonths(-1);
        var df = dateFin ?? DateTime.Today;

        // Services are resolved from the application container at call time rather than injected,
        // so App.Services must already be built when this runs; GetRequiredService throws if an
        // interface is not registered.
        var boutiqueSvc = App.Services.GetRequiredService<IBoutiqueService>();
        var ventesSvc = App.Services.GetRequiredService<IVenteService>();
        var depensesSvc = App.Services.GetRequiredService<IDepenseService>();
        var impaySvc = App.Services.GetRequiredService<IImpayeService>();
        var achatSvc = App.Services.GetRequiredService<IAchatService>();
        var transfertSvc = App.Services.GetRequiredService<ITransfertStockService>();
        var fraisSvc = App.Services.GetRequiredService<IFraisBancairesService>();

        var boutique = await boutiqueSvc.GetBoutiqueActiveAsync();
        // Every later query is scoped to this shop's Id, so without an active shop the method
        // stops here, before any other query runs or any file is created.
        if (boutique == null) throw new InvalidOperationException("Aucune boutique.");

        var tousLesSoldes = await boutiqueSvc.GetSoldesDisponiblesParTypePaiementAsync(boutique.Id);

        // Ventes de cartes (cash + FCFA mobile money uniquement)
        var soldesVentes = tousLesSoldes
            .Where(s => s.Type == TypePaiement.Especes || s.Type == TypePaiement.OrangeMoney
                     || s.Type == TypePaiement.Wave || s.Type == TypePaiement.MtnMoney)
            .ToList();
        // Only the four channels kept above are summed; the Banque and Autre balances are left out
        // here and reported separately under savings.
        var soldeVentesTotal = soldesVentes.Sum(s => s.Solde);

        // Epargne FCFA
        var soldeBanque = (await boutiqueSvc.GetSoldeTresorerieAsync(boutique.Id, TypePaiement.Banque)).Solde;
        // Banque and Autre are fetched individually rather than filtered from tousLesSoldes, and
        // their sum feeds only the savings table, never the sales figures.
        var soldeAutre = (await boutiqueSvc.GetSoldeTresorerieAsync(boutique.Id, TypePaiement.Autre)).Solde;

        // Sales, expenses, purchases, transfers and bank fees are limited to dd..df, but impayes
        // are loaded for the whole shop whatever the period, so receivables reflect every recorded
        // debt.
        var ventes = await ventesSvc.GetVentesParPeriodeAsync(boutique.Id, dd, df);
        var depenses = await depensesSvc.GetDepensesParPeriodeAsync(boutique.Id, dd, df);
        var impayes = await impaySvc.GetImpayesByBoutiqueAsync(boutique.Id);
        var achats = await achatSvc.GetAchatsParPeriodeAsync(boutique.Id, dd, df);
        var transferts = await transfertSvc.GetTransfertsParPeriodeAsync(boutique.Id, dd, df);
        var fraisBancaires = await fraisSvc.GetFraisBancairesParPeriodeAsync(boutique.Id, dd, df);

        // CreateDirectory does nothing when the folder already exists, so repeated runs reuse the
        // same report folder.
        var dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "MobileStore_Rapports");
        Directory.CreateDirectory(dossier);
        // The timestamp, down to the second, keeps successive reports from sharing a file name.
        var fichier = Path.Combine(dossier, $"Bilan_{DateTime.Now:yyyy-MM-dd_HHmmss}.pdf");

        var nbVentes = ventes.Count;
        // With no sales in the period, Count is 0 and Sum returns 0, so the report still renders,
        // just with zero amounts.
        var montantVentes = ventes.Sum(v => v.MontantTotal);
        // Topup sales are already inside montantVentes; this figure is printed only as an included
        // breakdown and is never added on top.
        var totalTopup = ventes.Where(v => v.TypePaiement == TypePaiement.Topup).Sum(v => v.MontantTotal);
        var totalDepenses = depenses.Sum(d => d.Montant);
        // Cancelled purchases are excluded both here and in groupesAchats, so the per-network rows
        // of the purchases table add up to this total.
        var totalAchats = achats.Where(a => a.Statut != StatutAchat.Annule).Sum(a => a.MontantTotal);

        // Solde des comptes par reseau d'achat
        var groupesAchats = achats.Where(a => a.Statut != StatutAchat.Annule).GroupBy(a => a.Operateur).ToList();
        // Filled with the same keys as groupesAchats, which guarantees that the later lookup
        // soldesComptes[groupe.Key] finds an entry.
        var soldesComptes = new Dictionary<OperateurMobile, decimal>();
        foreach (var groupe in groupesAchats)
        {
            // Each purchase network is mapped to the payment type that holds its balance; any
            // operator other than Orange Money, Wave and MTN Money falls back to the Banque
            // balance. One balance query runs per distinct network, awaited one after another.
            soldesComptes[groupe.Key] = (await boutiqueSvc.GetSoldeTresorerieAsync(boutique.Id, groupe.Key switch { OperateurMobile.OrangeMoney => TypePaiement.OrangeMoney, OperateurMobile.Wave => TypePaiement.Wave, OperateurMobile.MtnMoney => TypePaiement.MtnMoney, _ => TypePaiement.Banque })).Solde;
        }

        // Creances
        var totalCreances = impayes.Sum(i => i.Montant - i.MontantPaye);

        // Transferts Orange CI pending (pas encore recrédités)
        var transfertsPending = transferts
            .Where(t => t.TypePaiement == TypePaiement.Banque && !t.SoldeCredite)
            .Sum(t => t.Montant - t.FraisTransfert);

        // Frais bancaires
        var totalFraisBanc = fraisBancaires.Sum(f => f.Montant);

        // Benefice estime (ventes cartes - achats)
        var beneficeEstime = montantVentes - totalAchats;

        // QuestPDF refuses to generate a document until a license type is chosen, so this global
        // setting must be in place before GeneratePdf is called.
        QuestPDF.Settings.License = LicenseType.Community;

        // Both page sections belong to one document and end up in a single file; the layout
        // lambdas only read the totals computed above.
        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(36);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Background(Orange).Padding(12).Row(row =>
                    {
                        row.RelativeItem().Text(boutique.Nom).Bold().FontSize(16).FontColor("#FFF");
                        row.ConstantItem(200).AlignRight().Text($"{dd:dd/MM/yyyy} au {df:dd/MM/yyyy}").FontSize(10).FontColor("#FFF");
                    });
                    // The generation stamp uses DateTime.Now, the same clock as the file name,
                    // whereas the default period is built from DateTime.Today.
                    col.Item().PaddingBottom(4).AlignRight().Text($"Genere le {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(8).FontColor(Colors.Grey.Darken1);
                    col.Item().PaddingBottom(6);
                });

                page.Content().Column(col =>
                {
                    col.Spacing(4);

                    // === CAISSE CARTES ===
                    col.Item().PaddingTop(8).Text("CAISSE CARTES").Bold().FontSize(13).FontColor(Orange);
                    col.Item().Text("Verification jour par jour : cash en caisse + mobile money en ligne (Orange Money FCFA, Wave, MTN Money)");

                    col.Item().PaddingTop(4).Table(t =>
                    {
                        // Three columns, so every row must supply exactly three cells: QuestPDF
                        // places cells left to right and starts a new row after the third, and a
                        // missing cell would shift every following row.
                        t.ColumnsDefinition(c => { c.RelativeColumn(2); c.RelativeColumn(3); c.RelativeColumn(1); });
                        t.Header(h =>
                        {
                            h.Cell().Background("#FFF3E0").Padding(6).Text("Canal").Bold();
                            h.Cell().Background("#FFF3E0").Padding(6).Text("Montant").Bold();
                            h.Cell().Background("#FFF3E0").Padding(6).Text("").Bold();
                        });
                        // Local helper capturing t; each call emits one complete three-cell row,
                        // shaded red when alert is set.
                        void AddRow(string label, decimal montant, string note, bool alert = false)
                        {
                            var bg = alert ? Colors.Red.Lighten4 : Colors.White;
                            t.Cell().Background(bg).Padding(6).Text(label);
                            t.Cell().AlignRight().Background(bg).Padding(6).Text($"{montant:N0} FCFA");
                            t.Cell().Background(bg).Padding(6).Text(note).FontSize(9).Italic();
                        }

                        foreach (var solde in soldesVentes)
                        {
                            // Each of the four types kept in soldesVentes gets its own note; the
                            // trailing empty string only closes the conditional chain.
                            var note = solde.Type == TypePaiement.Especes ? "Cash physique"
                                : solde.Type == TypePaiement.OrangeMoney ? "Canal Orange FCFA"
                                : solde.Type == TypePaiement.Wave ? "Canal Wave"
                                : solde.Type == TypePaiement.MtnMoney ? "Canal MTN Money" : "";
                            AddRow(solde.Label, solde.Solde, note);
                        }
                        // With colonnes = 3, AddLine's loop runs once (i = 2), adding one blank
                        // cell, so the label lands in the Montant column and the amount in the
                        // last one.
                        AddLine(t, 3, "Sous-total cartes en circulation", soldeVentesTotal, true);
                    });

                    // === EPARGNE FCFA ===
                    col.Item().PaddingTop(12).Text("EPARGNE FCFA").Bold().FontSize(13).FontColor(Colors.Grey.Darken2);
                    col.Item().Text("Epargne souveraine (compte banque + portefeuille secondaire). N'affecte pas le calcul des ventes.");

                    col.Item().PaddingTop(4).Table(t =>
                    {
                        t.ColumnsDefinition(c => { c.RelativeColumn(2); c.RelativeColumn(3); c.RelativeColumn(1); });
                        t.Header(h =>
                        {
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(6).Text("Canal").Bold();
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(6).Text("Montant").Bold();
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(6).Text("").Bold();
                        });
                        // Same three-cell row shape as AddRow, but with tighter padding and no
                        // highlight option.
                        void AddRowEpargne(string label, decimal montant, string note)
                        {
                            t.Cell().Padding(4).Text(label);
                            t.Cell().AlignRight().Padding(4).Text($"{montant:N0} FCFA");
                            t.Cell().Padding(4).Text(note).FontSize(9).Italic();
                        }

                        AddRowEpargne("Compte banque", soldeBanque, "Epargne retiree du mobile money / reconstitution du tresor");
                        AddRowEpargne("Tresorerie Autre", soldeAutre, "Reconstitution du stock");
                        // The total is simply the sum of the two rows above, for example 1 200 000
                        // in the bank plus 300 000 in Autre prints 1 500 000 FCFA.
                        AddLine(t, 3, "TOTAL EPARGNE FCFA", soldeBanque + soldeAutre, true);
                    });

                    // === ACHATS DE STOCK ===
                    col.Item().PaddingTop(12).Text("ACHATS DE STOCK").Bold().FontSize(13).FontColor(Orange);
                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(c => { c.RelativeColumn(3); c.RelativeColumn(1); c.RelativeColumn(1); });
                        t.Header(h =>
                        {
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(6).Text("Reseau").Bold();
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(6).Text("Achats").Bold();
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(6).Text("Solde").Bold();
                        });
                        foreach (var groupe in groupesAchats)
                        {
                            t.Cell().Padding(4).Text($"{groupe.Key}");
                            // Re-summing each group here yields figures that add up exactly to
                            // totalAchats, because cancelled purchases were already removed when
                            // grouping.
                            t.Cell().AlignRight().Padding(4).Text($"{groupe.Sum(a => a.MontantTotal):N0} FCFA");
                            decimal soldeCompte = soldesComptes[groupe.Key];
                            // Balances below 100 000 FCFA are shaded red: 85 000 is flagged, while
                            // exactly 100 000 is not.
                            var bgSolde = soldeCompte < 100000 ? Colors.Red.Lighten4 : Colors.White;
                            t.Cell().AlignRight().Background(bgSolde).Padding(4).Text($"{soldeCompte:N0} FCFA");
                        }
                        AddLine(t, 3, "TOTAL ACHATS", totalAchats, true);
                    });

                    // === TRANSFERTS ORANGE CI EN COURS ===
                    if (transfertsPending > 0)
                    {
                        // Reached only when the net uncredited amount of Banque transfers is
                        // positive; for example, one uncredited transfer of 200 000 with 1 500 in
                        // fees shows 198 500 FCFA.
                        col.Item().PaddingTop(12).Text("TRANSFERTS ORANGE CI EN COURS").Bold().FontSize(13).FontColor("#1565C0");
                        col.Item().Text("Orange Money FCFA depense, mais pas encore recredite sur Orange CI (solde decompte ci-dessous)").FontColor(Colors.Red.Darken1);

                        col.Item().PaddingTop(4).Border(1).BorderColor("#1565C0").Background("#FFF3E0").Padding(10).Row(row =>
                        {
                            row.RelativeItem().Text("En attente de recredit").Bold();
                            row.ConstantItem(180).AlignRight().Text($"{transfertsPending:N0} FCFA");
                        });
                    }

                    // === CREANCES ===
                    if (totalCreances > 0)
                    {
                        // The section appears only when the outstanding total is positive, but
                        // once it does, every impaye is listed, including fully paid ones, which
                        // show a remaining amount of 0.
                        col.Item().PaddingTop(12).Text("CREANCES (Impayes)").Bold().FontSize(13).FontColor(Colors.Red.Darken1);
                        col.Item().Table(t =>
                        {
                            t.ColumnsDefinition(c => { c.RelativeColumn(3); c.RelativeColumn(1); });
                            t.Header(h =>
                            {
                                h.Cell().Background(Colors.Red.Lighten4).Padding(6).Text("Client").Bold();
                                h.Cell().Background(Colors.Red.Lighten4).Padding(6).AlignRight().Text("Reste du").Bold();
                            });
                            foreach (var i in impayes)
                            {
                                t.Cell().Padding(4).Text(i.NomClient);
                                t.Cell().AlignRight().Padding(4).Text($"{i.Montant - i.MontantPaye:N0} FCFA");
                            }
                            // With colonnes = 2 the blank-cell loop never runs, so the label fills
                            // the client column and the amount the right one; this total is not
                            // bold.
                            AddLine(t, 2, "TOTAL CREANCES", totalCreances);
                        });
                    }

                    // === VENTES ET BENEFICES DE LA PERIODE ===
                    col.Item().PaddingTop(12).Text("VENTES ET BENEFICES DE LA PERIODE").Bold().FontSize(13).FontColor(Colors.Grey.Darken2);
                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(c => { c.RelativeColumn(3); c.RelativeColumn(1); });
                        t.Header(h =>
                        {
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(6).Text("Ventes cartes").Bold();
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(6).AlignRight().Text("Montant").Bold();
                        });
                        t.Cell().Padding(4).Text($"{nbVentes} ventes");
                        t.Cell().AlignRight().Padding(4).Text($"{montantVentes:N0} FCFA");
                        t.Cell().Padding(4).Text("Dont topup (inclus)").FontColor(Colors.Grey.Medium);
                        t.Cell().AlignRight().Padding(4).Text($"{totalTopup:N0} FCFA").FontColor(Colors.Grey.Medium);
                        AddLine(t, 2, "Total ventes cartes", montantVentes, true);
                        // Purchases are passed negated so the row reads as a deduction, for
                        // example -420 000 FCFA.
                        AddLine(t, 2, "Total achats de stock", -totalAchats);
                        // The estimate is sales minus purchases only; expenses, bank fees and
                        // receivables are not deducted. For example, 500 000 in sales and 420 000
                        // in purchases give 80 000 in green; exactly zero still uses green, and
                        // anything below zero uses red.
                        var beneficeColor = beneficeEstime >= 0 ? "#2E7D32" : Colors.Red.Darken1;
                        t.Cell().Background(beneficeEstime >= 0 ? "#E8F5E9" : Colors.Red.Lighten4).Padding(6).Text("BENEFICE COMMERCIAL ESTIME").Bold();
                        t.Cell().AlignRight().Background(beneficeEstime >= 0 ? "#E8F5E9" : Colors.Red.Lighten4).Padding(6).Text($"{beneficeEstime:N0} FCFA").Bold().FontColor(beneficeColor);
                    });

                    // Frais bancaires
                    if (fraisBancaires.Any())
                    {
                        // This whole section is skipped when the period has no bank fees.
                        col.Item().PaddingTop(12).Text("FRAIS BANCAIRES").Bold().FontSize(13).FontColor(Colors.Grey.Darken2);
                        col.Item().Table(t =>
                        {
                            t.ColumnsDefinition(c => { c.RelativeColumn(1); c.RelativeColumn(2); c.RelativeColumn(3); c.RelativeColumn(1); });
                            t.Header(h =>
                            {
                                h.Cell().Background(Colors.Grey.Lighten3).Padding(6).Text("Date").Bold();
                                h.Cell().Background(Colors.Grey.Lighten3).Padding(6).Text("Operateur").Bold();
                                h.Cell().Background(Colors.Grey.Lighten3).Padding(6).Text("Montant frais").Bold();
                                h.Cell().Background(Colors.Grey.Lighten3).Padding(6).AlignRight().Text("Montant").Bold();
                            });
                            // Fees are listed newest first, by creation date.
                            foreach (var f in fraisBancaires.OrderByDescending(f => f.DateCreation))
                            {
                                t.Cell().Padding(4).Text(f.DateCreation.ToString("dd/MM"));
                                t.Cell().Padding(4).Text(f.TypePaiement == TypePaiement.Banque ? "Orange Money FCFA" : "Banque BDU");
                                t.Cell().Padding(4).Text(f.Description);
                                t.Cell().AlignRight().Padding(4).Text($"{f.Montant:N0} FCFA");
                            }
                            // With four columns, the loop adds blank cells for i = 2 and i = 3, so
                            // the label falls under the description column and the amount under
                            // Montant.
                            AddLine(t, 4, "Total frais bancaires", totalFraisBanc, true);
                        });
                    }
                });
            });

            // A second page section, so the expense list starts on a new page; its header repeats
            // the shop name and the period.
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(36);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Background(Orange).Padding(12).Row(row =>
                    {
                        row.RelativeItem().Text(boutique.Nom).Bold().FontSize(16).FontColor("#FFF");
                        row.ConstantItem(200).AlignRight().Text($"Depenses - {dd:dd/MM/yyyy} au {df:dd/MM/yyyy}").FontSize(10).FontColor("#FFF");
                    });
                    col.Item().PaddingBottom(6);
                });

                page.Content().Column(col =>
                {
                    col.Spacing(4);
                    col.Item().PaddingTop(8).Text("DEPENSES").Bold().FontSize(13).FontColor(Colors.Red.Darken1);
                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(c => { c.RelativeColumn(1); c.RelativeColumn(2); c.RelativeColumn(1); c.RelativeColumn(1); c.RelativeColumn(2); });
                        t.Header(h =>
                        {
                            h.Cell().Background(Orange).Padding(6).Text("Date").Bold().FontColor("#FFF");
                            h.Cell().Background(Orange).Padding(6).Text("Categorie").Bold().FontColor("#FFF");
                            h.Cell().Background(Orange).Padding(6).Text("Montant").Bold().FontColor("#FFF");
                            h.Cell().Background(Orange).Padding(6).Text("Mode").Bold().FontColor("#FFF");
                            h.Cell().Background(Orange).Padding(6).Text("Description").Bold().FontColor("#FFF");
                        });
                        // Expenses are listed newest first; an empty period leaves only the TOTAL
                        // row, showing 0 FCFA.
                        foreach (var d in depenses.OrderByDescending(d => d.DateDepense))
                        {
                            t.Cell().Padding(4).Text(d.DateDepense.ToString("dd/MM/yyyy"));
                            t.Cell().Padding(4).Text(FormatCategorieDepense(d.Categorie));
                            t.Cell().Padding(4).Text($"{d.Montant:N0} FCFA");
                            t.Cell().Padding(4).Text(FormatModeDepense(d.ModePaiement));
                            t.Cell().Padding(4).Text(d.Description);
                        }
                        // The total row is built by hand rather than with AddLine, which always
                        // puts the amount in the last column; here the amount must sit in the
                        // third of five columns, so one blank precedes the label and two blanks
                        // follow the amount.
                        t.Cell().Padding(4);
                        t.Cell().Padding(4).Text("TOTAL").Bold();
                        t.Cell().Padding(4).Text($"{totalDepenses:N0} FCFA").Bold();
                        t.Cell().Padding(4);
                        t.Cell().Padding(4);
                    });
                });
            });
        });

        // Rendering happens here and writes the file to the timestamped path; any failure surfaces
        // as an exception from this call, after all the data queries have already run.
        doc.GeneratePdf(fichier);
        return fichier;
    }

    /// <summary>
    /// Genere le bilan financier d'un mois (mois en cours par defaut).
    /// </summary>
    public async Task<string> GenererBilanMensuel(DateTime? mois = null)
    {
        // Only the year and month of the reference are kept, so any day within a month produces
        // the same range.
        var referenceMois = mois ?? DateTime.Today;
        var debut = new DateTime(referenceMois.Year, referenceMois.Month, 1);
        // fin is the first day of the following month, not the month's last day; for a reference
        // in March the range runs from 1 March to 1 April, and those are the values passed to the
        // period queries and printed in the header.
        var fin = debut.AddMonths(1);
        return await GenererBilanFinancier(debut, fin);
    }

    /// <summary>
    /// Completes a table row by adding colonnes - 2 blank cells, then the label and the amount, so
    /// the amount always ends in the last column. With colonnes below 3 the loop adds nothing;
    /// callers must pass the table's real column count, or later rows shift.
    /// </summary>
    private static void AddLine(TableDescriptor t, int colonnes, string label, decimal montant, bool bold = false)
    {
        for (var i = 2; i < colonnes; i++)
            t.Cell().Padding(4);
        t.Cell().Padding(4).Text(label).Weight(bold ? FontWeight.Bold : FontWeight.Normal);
        t.Cell().AlignRight().Padding(4).Text($"{montant:N0} FCFA").Weight(bold ? FontWeight.Bold : FontWeight.Normal);
    }

    /// <summary>
    /// Maps expense categories to display labels; any value not listed falls back to its enum name,
    /// so an unmapped category still prints something readable.
    /// </summary>
    internal static string FormatCategorieDepense(CategorieDepense cat) => cat switch
    {
        CategorieDepense.Loyer => "Loyer",
        CategorieDepense.Electricite => "Electricite",
        CategorieDepense.Eau => "Eau",
        CategorieDepense.Internet => "Internet / WiFi",
        CategorieDepense.Telephone => "Telephone",
        CategorieDepense.Transport => "Transport",
        CategorieDepense.Salaires => "Salaires",
        CategorieDepense.Fournitures => "Fournitures",
        CategorieDepense.Marketing => "Marketing / Pub",
        CategorieDepense.Entretien => "Entretien / Menage",
        CategorieDepense.Impots => "Impots / Taxes",
        CategorieDepense.Assurance => "Assurance",
        CategorieDepense.Reparation => "Reparations boutique",
        CategorieDepense.Nourriture => "Nourriture / Repas",
        CategorieDepense.Carburant => "Carburant",
        CategorieDepense.Autre => "Autres",
        _ => cat.ToString()
    };

    /// <summary>
    /// Applies the same fallback to payment modes: any mode not listed prints its enum name. Being
    /// internal, these label helpers can be reused elsewhere in the assembly.
    /// </summary>
    internal static string FormatModeDepense(ModePaiementDepense mode) => mode switch
    {
        ModePaiementDepense.Especes => "Especes",
        ModePaiementDepense.OrangeMoney => "Orange Money",
        ModePaiementDepense.Wave => "Wave",
        ModePaiementDepense.MtnMoney => "MTN Money",
        ModePaiementDepense.Virement => "Virement",
        ModePaiementDepense.Cheque => "Cheque",
        ModePaiementDepense.CarteBancaire => "Carte bancaire",
        _ => mode.ToString()
    };
}
