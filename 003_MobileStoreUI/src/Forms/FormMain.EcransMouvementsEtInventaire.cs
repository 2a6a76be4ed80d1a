/*
 * Runs the stock-movement and inventory screens of the main form. The movement screen lists stock
 * movements, filtered by period, type and search text, and totals them in stat cards. It also has
 * a quick-stock grid where each article's stock can be raised, lowered or set to a value. Every
 * quick change goes through ApplyQuickAdjustmentAsync, which saves a movement and the article's
 * new stock, tints the row and reloads the history. A StockRowHighlight puts the row colour back
 * on the UI thread after a delay. Loads of the history are serialised by the chargementEnCours and
 * rechargerEnSuite flags, and the inventory screen paints its own header and action cards.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Data;
using MobileStore.UI.Forms.Articles;
using MobileStore.UI.Forms.Auth;
using MobileStore.UI.Forms.Clients;
using MobileStore.UI.Helpers;
using MobileStore.UI.Services;
using MobileStore.UI.Forms.Stock;
using Microsoft.EntityFrameworkCore;
using System.Drawing.Drawing2D;

namespace MobileStore.UI.Forms;

public partial class FormMain : Form
{
	private sealed partial class EcranMouvements
	{
		/// <summary>
		/// True while LoadMouvementsAsync runs; a call that finds it set only asks for a reload
		/// instead of starting a second one.
		/// </summary>
		public bool chargementEnCours;

		/// <summary>
		/// Set by calls that arrive during a load; the running load clears it and loads once more,
		/// so any number of requests made during one load give a single extra load.
		/// </summary>
		public bool rechargerEnSuite;

		/// <summary>
		/// Places a bold caption in the filter bar at the given x, always at y 10.
		/// </summary>
		internal void AddFilterLabel(string t, int x)
		{
			filtrePanel.Controls.Add(new Label
			{
				Text = t,
				Location = new Point(x, 10),
				AutoSize = true,
				Font = new Font("Segoe UI", 8f, FontStyle.Bold),
				ForeColor = form.TextSecondary
			});
		}

		/// <summary>
		/// Builds a 185 by 64 white card at x in the stats panel and returns its value label, both
		/// as the result and through lblValue, so the load methods can write totals into it; the
		/// label starts at "0".
		/// </summary>
		internal Label AddStatCard(string title, int x, Color accent, out Label lblValue)
		{
			Panel card = new Panel
			{
				Location = new Point(x, 0),
				Size = new Size(185, 64),
				BackColor = Color.White
			};
			// The handler captures this card and its accent, so each card paints its own colour;
			// Width - 1 and Height - 1 keep the border inside the panel, and the 4-pixel strip is
			// filled on the left.
			card.Paint += delegate(object s, PaintEventArgs e)
			{
				using (Pen pen = new Pen(form.CardBorder))
				{
					e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
					using (SolidBrush brush = new SolidBrush(accent))
					{
						e.Graphics.FillRectangle(brush, 0, 0, 4, card.Height);
					}
				}
			};
			card.Controls.Add(new Label
			{
				Text = title,
				Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
				ForeColor = form.TextSecondary,
				Location = new Point(12, 8),
				AutoSize = true
			});
			lblValue = new Label
			{
				Text = "0",
				Font = new Font("Segoe UI", 14f, FontStyle.Bold),
				ForeColor = form.TextPrimary,
				Location = new Point(12, 28),
				AutoSize = true
			};
			card.Controls.Add(lblValue);
			statsPanel.Controls.Add(card);
			return lblValue;
		}

		/// <summary>
		/// Header cells (row -1) are skipped; the two entry columns get fixed tints and StockAct is
		/// coloured by comparing the stock with the row's StockMin.
		/// </summary>
		internal void DgvStock_CellFormatting(object s, DataGridViewCellFormattingEventArgs e)
		{
			if (e.RowIndex < 0)
			{
				return;
			}
			string name = dgvStock.Columns[e.ColumnIndex].Name;
			if (!(name == "NvQte"))
			{
				if (name == "Motif")
				{
					e.CellStyle.BackColor = Color.FromArgb(248, 250, 252);
				}
				else
				{
					if (!(name == "StockAct"))
					{
						return;
					}
					// TryParse leaves 0 on empty or unreadable text, so a blank stock shows red.
					// Checked in order: stock 0 with min 0 is red, stock 3 with min 5 uses the
					// accent colour, stock 6 with min 5 is green.
					int.TryParse(e.Value?.ToString(), out int stock);
					int.TryParse(dgvStock.Rows[e.RowIndex].Cells["StockMin"].Value?.ToString(), out int stockMin);
					if (stock <= 0)
					{
						e.CellStyle.ForeColor = form.RedColor;
						e.CellStyle.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
					}
					else if (stock <= stockMin)
					{
						e.CellStyle.ForeColor = form.AccentColor;
						e.CellStyle.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
					}
					else
					{
						e.CellStyle.ForeColor = form.GreenColor;
						e.CellStyle.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
					}
				}
			}
			else
			{
				e.CellStyle.BackColor = Color.FromArgb(255, 251, 235);
				e.CellStyle.ForeColor = Color.FromArgb(146, 64, 14);
				e.CellStyle.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
			}
		}

		/// <summary>
		/// Any failure is swallowed and leaves articleNoms as it was, including a duplicate Id that
		/// ToDictionary rejects.
		/// </summary>
		internal async Task LoadArticleNamesAsync()
		{
			try
			{
				IEnumerable<Article> all = await form._uow.Articles.GetAllActiveAsync();
				// An article with no designation is named "Art#" followed by its id.
				articleNoms = all.ToDictionary((Article a) => a.Id, (Article a) => a.Designation ?? $"Art#{a.Id}");
			}
			catch
			{
			}
		}

		/// <summary>
		/// Gives the text colour of the Type column; losses share red with exits, and any other
		/// value falls back to the primary text colour.
		/// </summary>
		internal Color GetTypeColor(TypeMouvement type)
		{
			switch (type)
			{
			case TypeMouvement.Entree:
				return form.GreenColor;
			case TypeMouvement.Sortie:
				return form.RedColor;
			case TypeMouvement.EntreeInventaire:
				return form.TealColor;
			case TypeMouvement.CorrectionInventaire:
				return form.AccentColor;
			case TypeMouvement.AjustementPerte:
				return form.RedColor;
			case TypeMouvement.SortieRetour:
				return form.SidebarActive;
			case TypeMouvement.EntreeRetour:
				return form.VioletColor;
			default:
				return form.TextPrimary;
			}
		}

		internal async Task LoadMouvementsAsync()
		{
			// A load asked for while another one runs is made once that one ends, so two loads
			// never add their rows to the grid together nor share the database context.
			if (chargementEnCours) { rechargerEnSuite = true; return; }
			chargementEnCours = true;
			// debut is an inclusive lower bound and fin an exclusive upper bound; null means no
			// bound on that side.
			DateTime? debut;
			DateTime? fin;
			await LoadArticleNamesAsync();
			string periode = cmbPeriode.SelectedItem?.ToString() ?? "Tout";
			// One day is added to dtAu so the whole last day counts: 01/03 to 05/03 gives [01/03
			// 00:00, 06/03 00:00).
			if (periode == "Personnalisée")
			{
				debut = dtDu.Value.Date;
				fin = dtAu.Value.Date.AddDays(1.0);
			}
			else
			{
				(debut, fin) = ResoudrePeriodeAchat(periode);
			}
			// Null means all types, which is what happens when the selected item is not a
			// MouvementTypeComboItem.
			TypeMouvement? typeFiltre = null;
			var typeItem = cmbType.SelectedItem as MouvementTypeComboItem;
			if (typeItem != null)
			{
				typeFiltre = typeItem.Value;
			}
			// Lowered once here and compared with lowered fields, so the search is a
			// case-insensitive substring match.
			string recherche = txtRecherche.Text.Trim().ToLowerInvariant();
			// The grid is emptied before the fetch, so after a failed fetch it stays empty while
			// the stat labels keep their last values.
			dgvHisto.Rows.Clear();
			try
			{
				// All active movements are fetched and filtered in memory, newest first; each
				// later filter keeps that order.
				List<MouvementStock> data = (await form._uow.MouvementsStock.GetAllActiveAsync()).OrderByDescending((MouvementStock m) => m.DateMouvement).ToList();
				if (debut.HasValue)
				{
					data = data.Where((MouvementStock m) => m.DateMouvement >= debut.Value).ToList();
				}
				if (fin.HasValue)
				{
					data = data.Where((MouvementStock m) => m.DateMouvement < fin.Value).ToList();
				}
				if (typeFiltre.HasValue)
				{
					data = data.Where((MouvementStock m) => m.TypeMouvement == typeFiltre.Value).ToList();
				}
				if (!string.IsNullOrWhiteSpace(recherche))
				{
					// A row matches on article name, motif or reference; an article id missing
					// from articleNoms gives an empty name, so such rows match only on motif or
					// reference.
					data = data.Where((MouvementStock m) => (articleNoms.TryGetValue(m.ArticleId, out string n) ? n.ToLowerInvariant() : "").Contains(recherche) || (m.Motif ?? "").ToLowerInvariant().Contains(recherche) || (m.ReferenceDocument ?? "").ToLowerInvariant().Contains(recherche)).ToList();
				}
				int entrees = 0;
				int sorties = 0;
				int ajustements = 0;
				int pertes = 0;
				foreach (MouvementStock item in data)
				{
					string nomArticle = (articleNoms.TryGetValue(item.ArticleId, out string nom) ? nom : $"Art#{item.ArticleId}");
					// The gap comes from the before and after stock, not from Quantite; a gap of
					// zero shows as "+0".
					int ecart = item.StockApres - item.StockAvant;
					string ecartTexte = ((ecart >= 0) ? $"+{ecart}" : $"{ecart}");
					// The ten values must follow the column order of dgvHisto, from Id to
					// reference.
					int index = dgvHisto.Rows.Add(new object[10]
					{
						item.Id,
						item.DateMouvement.ToString("dd/MM/yyyy HH:mm"),
						GetTypeMouvementLabel(item.TypeMouvement),
						nomArticle,
						item.Quantite,
						item.StockAvant,
						item.StockApres,
						ecartTexte,
						item.Motif ?? "",
						item.ReferenceDocument ?? ""
					});
					DataGridViewRow row = dgvHisto.Rows[index];
					row.Cells["Type"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
					row.Cells["Type"].Style.ForeColor = GetTypeColor(item.TypeMouvement);
					row.Cells["Ecart"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
					row.Cells["Ecart"].Style.ForeColor = ((ecart >= 0) ? form.GreenColor : form.RedColor);
					row.Cells["Qte"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
					// Entries and exits add up quantities, inventory movements are counted one per
					// row, and losses add up quantities: Entree 5, EntreeRetour 2 and one
					// CorrectionInventaire of 3 give entries 7 and adjustments 1.
					switch (item.TypeMouvement)
					{
					case TypeMouvement.Entree:
					case TypeMouvement.EntreeRetour:
						entrees += item.Quantite;
						break;
					case TypeMouvement.Sortie:
					case TypeMouvement.SortieRetour:
						sorties += item.Quantite;
						break;
					case TypeMouvement.EntreeInventaire:
					case TypeMouvement.CorrectionInventaire:
						ajustements++;
						break;
					case TypeMouvement.AjustementPerte:
						pertes += item.Quantite;
						break;
					}
				}
				// N0 adds group separators; exits and losses get a fixed minus sign in front of
				// their sums.
				lblStatEntrees.Text = $"+{entrees:N0}";
				lblStatEntrees.ForeColor = form.GreenColor;
				lblStatSorties.Text = $"-{sorties:N0}";
				lblStatSorties.ForeColor = form.RedColor;
				lblStatAjustements.Text = $"{ajustements:N0}";
				lblStatPertes.Text = $"-{pertes:N0}";
				lblStatPertes.ForeColor = ((pertes > 0) ? form.RedColor : form.TextPrimary);
				lblStatTotal.Text = $"{data.Count:N0}";
			}
			catch (Exception ex)
			{
				UIHelper.ShowError(form, "Erreur chargement mouvements : " + ex.Message);
			}
			// Cleared after the try/catch, so a failed load still lets the next one run.
			chargementEnCours = false;
			// The repeated load reads the filter controls again, so it uses their latest values.
			if (rechargerEnSuite) { rechargerEnSuite = false; await LoadMouvementsAsync(); }
		}

		/// <summary>
		/// A blank search loads every article through the article service, otherwise SearchAsync;
		/// the grid is cleared first.
		/// </summary>
		internal async Task LoadStockRapideAsync(string search = null)
		{
			dgvStock.Rows.Clear();
			try
			{
				List<Article> list;
				if (string.IsNullOrWhiteSpace(search))
				{
					list = (await form._articleService.GetAllAsync()).ToList();
				}
				else
				{
					list = (await form._articleService.SearchAsync(search)).ToList();
				}
				foreach (Article item in list)
				{
					// Eight values per row in column order; the last two start empty.
					dgvStock.Rows.Add(new object[8]
					{
						item.Id,
						item.Reference,
						item.Designation,
						item.Categorie?.Nom ?? "",
						item.StockActuel,
						item.StockMinimum,
						"",
						""
					});
				}
			}
			catch (Exception ex)
			{
				UIHelper.ShowError(form, "Erreur chargement articles : " + ex.Message);
			}
		}

		/// <summary>
		/// quantite is a signed change; with fixer it was worked out against the grid stock and is
		/// recomputed here against the database stock.
		/// </summary>
		internal async Task ApplyQuickAdjustmentAsync(int rowIndex, int quantite, string motif = null, bool fixer = false)
		{
			// One highlight per call carries this row's index to the delayed colour restore, so
			// each adjustment restores its own row.
			StockRowHighlight highlight = new StockRowHighlight();
			highlight.owner = this;
			highlight.rowIndex = rowIndex;
			if (highlight.rowIndex < 0 || highlight.rowIndex >= dgvStock.Rows.Count)
			{
				return;
			}
			int articleId = Convert.ToInt32(dgvStock.Rows[highlight.rowIndex].Cells["ArtId"].Value);
			string articleNom = dgvStock.Rows[highlight.rowIndex].Cells["Design"].Value?.ToString() ?? "";
			int stockActuel = Convert.ToInt32(dgvStock.Rows[highlight.rowIndex].Cells["StockAct"].Value);
			// A zero change returns without any message.
			if (quantite == 0)
			{
				return;
			}
			string motifFinal;
			if (!string.IsNullOrWhiteSpace(motif))
			{
				motifFinal = motif.Trim();
			}
			else
			{
				// Default motif: +4 gives "Ajustement rapide (+4)", -2 gives "Ajustement rapide
				// (-2)".
				string signe = ((quantite > 0) ? "+" : "");
				motifFinal = "Ajustement rapide (" + signe + quantite + ")";
			}
			try
			{
				Article article = await form._uow.Articles.GetByIdAsync(articleId);
				// An article missing from the database ends the call silently.
				if (article == null)
				{
					return;
				}
				// The new stock is the database value plus the signed change, not the grid figure
				// plus the change. A target ("=n", fixer) was turned into a change against the grid
				// stock, which may be older than the database value: the change is taken again
				// against the database value, so the stock still ends at n.
				int stockAvant = article.StockActuel;
				// Grid shows 10 and "=20" arrives as +10; the database holds 12, so 10 + 10 - 12 =
				// 8 and 12 + 8 = 20.
				if (fixer) quantite = stockActuel + quantite - stockAvant;
				// After the recompute the database may already be at the target.
				if (quantite == 0)
				{
					UIHelper.ShowError(form, "Le stock est déjà à cette valeur.");
					return;
				}
				// The check also uses the database value, never the stock shown in the grid.
				if (quantite < 0 && stockAvant + quantite < 0)
				{
					UIHelper.ShowError(form, $"Stock insuffisant pour \"{articleNom}\".\n" + $"Stock actuel : {stockAvant}, demandé : {quantite}");
					return;
				}
				// A rise is saved as EntreeInventaire and a fall as CorrectionInventaire, with
				// Quantite stored unsigned: stock 7 and -3 give Quantite 3, before 7, after 4.
				TypeMouvement type = ((quantite > 0) ? TypeMouvement.EntreeInventaire : TypeMouvement.CorrectionInventaire);
				// The reference holds the time to the second, so two adjustments in the same
				// second share one reference.
				MouvementStock mouvement = new MouvementStock
				{
					ArticleId = articleId,
					TypeMouvement = type,
					Quantite = Math.Abs(quantite),
					StockAvant = stockAvant,
					StockApres = stockAvant + quantite,
					Motif = motifFinal,
					ReferenceDocument = $"AJR-{DateTime.Now:yyyyMMdd-HHmmss}",
					DateMouvement = DateTime.Now,
					UtilisateurId = userId
				};
				// Set to the same value as StockApres; the movement and the article are written by
				// the one SaveChangesAsync below, and the grid changes only after it succeeds.
				article.StockActuel = stockAvant + quantite;
				article.DateModification = DateTime.Now;
				await form._uow.MouvementsStock.AddAsync(mouvement);
				await form._uow.Articles.UpdateAsync(article);
				await form._uow.SaveChangesAsync();
				// The grid shows the saved stock and the entry cells are emptied for the next
				// input.
				dgvStock.Rows[highlight.rowIndex].Cells["StockAct"].Value = article.StockActuel;
				dgvStock.Rows[highlight.rowIndex].Cells["NvQte"].Value = "";
				dgvStock.Rows[highlight.rowIndex].Cells["Motif"].Value = "";
				// The restore brings back the row's own colour, which is none: the rows of this grid
				// take theirs from the grid. Reading the row here would take the tint of an
				// adjustment made less than 800 ms before for the original colour.
				highlight.origColor = Color.Empty;
				// Green for a rise, red for a fall, until the restore 800 ms later.
				dgvStock.Rows[highlight.rowIndex].DefaultCellStyle.BackColor = ((quantite > 0) ? Color.FromArgb(220, 252, 231) : Color.FromArgb(254, 226, 226));
				// Not awaited; the wait runs on the thread pool and the restore is posted back to
				// the form.
				_ = Task.Run(highlight.RestoreAfterDelayAsync);
				// Reloads the history so the new movement shows; if a load is running it is
				// deferred by the guard.
				await LoadMouvementsAsync();
			}
			catch (Exception ex)
			{
				UIHelper.ShowError(form, "Erreur mouvement : " + ex.Message);
			}
		}

		/// <summary>
		/// Other periods disable the pickers and show the resolved range; dtAu is set one day
		/// before the exclusive fin, so it shows the last day included, and a null bound leaves its
		/// picker as it was.
		/// </summary>
		internal async void CmbPeriode_SelectedIndexChanged(object s, EventArgs e)
		{
			bool personnalisee = (cmbPeriode.SelectedItem?.ToString() ?? "") == "Personnalisée";
			dtDu.Enabled = personnalisee;
			dtAu.Enabled = personnalisee;
			if (!personnalisee)
			{
				var (debut, fin) = ResoudrePeriodeAchat(cmbPeriode.SelectedItem?.ToString() ?? "Tout");
				if (debut.HasValue)
				{
					dtDu.Value = debut.Value;
				}
				if (fin.HasValue)
				{
					dtAu.Value = fin.Value.AddDays(-1.0);
				}
			}
			await LoadMouvementsAsync();
		}

		/// <summary>
		/// Each filter change reloads the history; changes made during a load are merged into one
		/// reload.
		/// </summary>
		internal async void Filtre_Changed(object s, EventArgs e)
		{
			await LoadMouvementsAsync();
		}

		/// <summary>
		/// The search text is applied only when Enter is pressed.
		/// </summary>
		internal async void TxtRecherche_KeyDown(object s, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
			{
				await LoadMouvementsAsync();
			}
		}

		/// <summary>
		/// The dialog is modal; both lists are reloaded, the stock grid with the current search
		/// text, only when it reports Saved.
		/// </summary>
		internal async Task OpenFormMouvementAsync(TypeMouvement type)
		{
			FormMouvement f = new FormMouvement(form._articleService, form._uow, userId, type);
			f.ShowDialog(form);
			if (f.Saved)
			{
				await LoadMouvementsAsync();
				await LoadStockRapideAsync(txtSearchStock.Text);
			}
		}

		internal async void BtnEntree_Click(object s, EventArgs e)
		{
			await OpenFormMouvementAsync(TypeMouvement.Entree);
		}

		internal async void BtnSortie_Click(object s, EventArgs e)
		{
			await OpenFormMouvementAsync(TypeMouvement.Sortie);
		}

		/// <summary>
		/// The adjustment button opens the dialog with EntreeInventaire.
		/// </summary>
		internal async void BtnAjustement_Click(object s, EventArgs e)
		{
			await OpenFormMouvementAsync(TypeMouvement.EntreeInventaire);
		}

		internal async void BtnPerte_Click(object s, EventArgs e)
		{
			await OpenFormMouvementAsync(TypeMouvement.AjustementPerte);
		}

		/// <summary>
		/// Only switches the tab; any loading is left to Tabs_SelectedIndexChanged.
		/// </summary>
		internal void BtnStockRapide_Click(object s, EventArgs e)
		{
			tabs.SelectedTab = tabStockRapide;
		}

		/// <summary>
		/// Reloads the history first, then the stock grid with the current search.
		/// </summary>
		internal async Task BtnActualiser_Click(object s, EventArgs e)
		{
			await LoadMouvementsAsync();
			await LoadStockRapideAsync(txtSearchStock.Text);
		}

		internal async void TxtSearchStock_KeyDown(object s, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
			{
				await LoadStockRapideAsync(txtSearchStock.Text);
			}
		}

		/// <summary>
		/// Plus and minus buttons change stock by one; the set button reads the typed value and
		/// motif from the same row.
		/// </summary>
		internal async Task DgvStock_CellContentClick(object s, DataGridViewCellEventArgs e)
		{
			if (e.RowIndex < 0)
			{
				return;
			}
			string name = dgvStock.Columns[e.ColumnIndex].Name;
			if (name == "BtnPlus")
			{
				await ApplyQuickAdjustmentAsync(e.RowIndex, 1, "Ajustement rapide +1");
				return;
			}
			if (name == "BtnMoins")
			{
				await ApplyQuickAdjustmentAsync(e.RowIndex, -1, "Ajustement rapide -1");
				return;
			}
			if (!(name == "BtnSet"))
			{
				return;
			}
			string saisie = dgvStock.Rows[e.RowIndex].Cells["NvQte"].Value?.ToString()?.Trim() ?? "";
			string motif = dgvStock.Rows[e.RowIndex].Cells["Motif"].Value?.ToString() ?? "";
			if (string.IsNullOrWhiteSpace(saisie))
			{
				UIHelper.ShowError(form, "Saisissez une quantité dans la colonne \"Quantité (+/-)\".\n\nExemple : +5 pour ajouter, -3 pour retirer, ou 20 pour fixer le stock à 20.");
				return;
			}
			int quantite;
			bool fixer = false;
			// A signed entry is a relative change; "+0" and "-0" are refused.
			if (saisie.StartsWith("+") || saisie.StartsWith("-"))
			{
				if (!int.TryParse(saisie, out quantite) || quantite == 0)
				{
					UIHelper.ShowError(form, "Quantité invalide. Exemples : +5, -3");
					return;
				}
			}
			else if (saisie.StartsWith("="))
			{
				// "=n" needs n of 0 or more and becomes a change from the grid stock, with fixer
				// set: grid 8 and "=20" give +12.
				if (!int.TryParse(saisie.Substring(1).Trim(), out var cible) || cible < 0)
				{
					UIHelper.ShowError(form, "Valeur invalide après '='. Exemple : =20");
					return;
				}
				int stockActuel = Convert.ToInt32(dgvStock.Rows[e.RowIndex].Cells["StockAct"].Value);
				quantite = cible - stockActuel;
				fixer = true;
				if (quantite == 0)
				{
					UIHelper.ShowError(form, "Le stock est déjà à cette valeur.");
					return;
				}
			}
			else
			{
				// A bare 0 passes here and then does nothing, since ApplyQuickAdjustmentAsync
				// returns on zero.
				if (!int.TryParse(saisie, out quantite))
				{
					UIHelper.ShowError(form, "Quantité invalide.\n\nExemples :\n  +5 → ajouter 5\n  -3 → retirer 3\n  =20 → fixer à 20");
					return;
				}
				if (quantite > 0)
				{
					string designation = dgvStock.Rows[e.RowIndex].Cells["Design"].Value?.ToString() ?? "";
					int stockActuel = Convert.ToInt32(dgvStock.Rows[e.RowIndex].Cells["StockAct"].Value);
					// Yes adds and No sets the stock; the +#;-#;0 format shows the gap's sign.
					// Stock 8 and the value 5: Yes gives 13, No gives -3.
					DialogResult reponse = MessageBox.Show(($"Article : {designation}\nStock actuel : {stockActuel}\n\nQue souhaitez-vous faire avec la valeur \"{quantite}\" ?\n\n" + $"[Oui] → Ajouter +{quantite} (nouveau stock : {stockActuel + quantite})\n" + $"[Non] → Fixer le stock à {quantite} (écart : {quantite - stockActuel:+#;-#;0})"), "Ajouter ou fixer ?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
					if (reponse == DialogResult.Cancel)
					{
						return;
					}
					if (reponse == DialogResult.No)
					{
						quantite -= stockActuel;
						fixer = true;
						if (quantite == 0)
						{
							UIHelper.ShowError(form, "Le stock est déjà à cette valeur.");
							return;
						}
					}
				}
			}
			// The default motif names the target, the grid stock plus the change: 8 + (-3) gives
			// "Fixation du stock à 5"; a typed motif is kept.
			if (string.IsNullOrWhiteSpace(motif) && fixer)
			{
				motif = $"Fixation du stock à {Convert.ToInt32(dgvStock.Rows[e.RowIndex].Cells["StockAct"].Value) + quantite}";
			}
			await ApplyQuickAdjustmentAsync(e.RowIndex, quantite, motif, fixer);
		}

		/// <summary>
		/// Shows the displayed cell values of the double-clicked row; header clicks are ignored.
		/// </summary>
		internal void DgvHisto_CellDoubleClick(object s, DataGridViewCellEventArgs e)
		{
			if (e.RowIndex >= 0)
			{
				DataGridViewRow row = dgvHisto.Rows[e.RowIndex];
				MessageBox.Show($"Mouvement de stock\n{'─',40}\n\n" + $"Date      : {row.Cells["Date"].Value}\n" + $"Type      : {row.Cells["Type"].Value}\n" + $"Article   : {row.Cells["Art"].Value}\n" + $"Quantité  : {row.Cells["Qte"].Value}\n" + $"Avant     : {row.Cells["Av"].Value}\n" + $"Après     : {row.Cells["Ap"].Value}\n" + $"Écart     : {row.Cells["Ecart"].Value}\n" + $"Motif     : {row.Cells["Motif"].Value}\n" + $"Référence : {row.Cells["Ref"].Value}", "Détail du mouvement", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		/// <summary>
		/// The stock grid loads once, on the first visit to tab index 1; the flag is set before the
		/// await so a quick switch back does not start a second load.
		/// </summary>
		internal async void Tabs_SelectedIndexChanged(object s, EventArgs e)
		{
			if (tabs.SelectedIndex == 1 && !stockRapideCharge)
			{
				stockRapideCharge = true;
				await LoadStockRapideAsync();
			}
		}
	}

	/// <summary>
	/// Per-adjustment state that lets the tint of one stock row be undone after a delay.
	/// </summary>
	private sealed class StockRowHighlight
	{
		public int rowIndex;

		public Color origColor;

		public EcranMouvements owner;

		/// <summary>
		/// Created on the first restore and reused after that.
		/// </summary>
		public Action restoreAction;

		/// <summary>
		/// Runs off the UI thread; after 800 ms it posts RestoreColor to the form's thread with
		/// BeginInvoke, and errors such as a closed form are ignored.
		/// </summary>
		internal async Task RestoreAfterDelayAsync()
		{
			await Task.Delay(800);
			try
			{
				owner.form.BeginInvoke(restoreAction ??= RestoreColor);
			}
			catch
			{
			}
		}

		/// <summary>
		/// origColor is Color.Empty here, so the row falls back to the grid's colour.
		/// </summary>
		internal void RestoreColor()
		{
			// The grid may have been reloaded with fewer rows during the delay.
			if (rowIndex < owner.dgvStock.Rows.Count)
				owner.dgvStock.Rows[rowIndex].DefaultCellStyle.BackColor = origColor;
		}
	}

	private sealed partial class EcranInventaire
	{
		/// <summary>
		/// The owning form supplies the colours and DrawSoftCard.
		/// </summary>
		public FormMain form;

		public Panel hero;

		public Panel actionCard;

		public Panel filterCard;

		public Panel gridCard;

		public ComboBox cmbPeriode;

		public DateTimePicker dtDu;

		public DateTimePicker dtAu;

		public DataGridView dgv;

		public ComboBox cmbStatut;

		public TextBox txtRecherche;

		public CheckBox chkEcartsSeulement;

		public List<InventaireHistoriqueItem> cache;

		public Label lblStatTotal;

		public Label lblStatEnCours;

		public Label lblStatValides;

		public Label lblStatValeur;

		public Button btnPrintList;

		public Button btnPrintPdf;

		public int userId;

		public bool chargementEnCours;

		public bool rechargerEnSuite;

		/// <summary>
		/// Draws the card with anti-aliasing, passing 14, then a 5-pixel SidebarActive strip over
		/// its left edge; Width - 1 and Height - 1 keep the border inside the panel.
		/// </summary>
		internal void Hero_Paint(object s, PaintEventArgs e)
		{
			Graphics graphics = e.Graphics;
			graphics.SmoothingMode = SmoothingMode.AntiAlias;
			form.DrawSoftCard(graphics, new Rectangle(0, 0, hero.Width - 1, hero.Height - 1), 14, Color.White, form.CardBorder);
			using (SolidBrush solidBrush = new SolidBrush(form.SidebarActive))
			{
				graphics.FillRectangle(solidBrush, 0, 0, 5, hero.Height);
			}
		}

		/// <summary>
		/// Same card as the header, passing 12, with no strip.
		/// </summary>
		internal void ActionCard_Paint(object s, PaintEventArgs e)
		{
			Graphics graphics = e.Graphics;
			graphics.SmoothingMode = SmoothingMode.AntiAlias;
			form.DrawSoftCard(graphics, new Rectangle(0, 0, actionCard.Width - 1, actionCard.Height - 1), 12, Color.White, form.CardBorder);
		}
	}
}
