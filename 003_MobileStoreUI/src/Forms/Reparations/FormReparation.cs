/*
 * Repair-file dialog: the constructor lays out the controls in BuildUI, then starts LoadComboData.
 * LoadComboData lists the clients and, for an existing file, goes on to ChargerDossierAsync, which
 * finds the file and copies its values into the disabled fields, the article list and the status
 * box. Nothing waits for that load, so _reparation stays null until it ends, and the part and save
 * handlers return early while it is. SaveReparation either builds a new Reparation from the inputs
 * or sends only a status change. Saved tells the opener whether anything was written.
 */
using Microsoft.Extensions.DependencyInjection;
using MobileStore.Business.Services;
using MobileStore.Core.Enums;
using MobileStore.UI.Helpers;

namespace MobileStore.UI.Forms.Reparations
{
    /// <summary>
    /// Dialog for a repair file. Without reparationId, saving goes through CreerDossierAsync. With
    /// it, the listed file is shown read-only and only its status and parts change.
    /// </summary>
    public class FormReparation : Form
    {
        private readonly ReparationService _reparationService;
        private readonly ClientService _clientService;
        /// <summary>
        /// Null means a new file; a value switches BuildUI, LoadComboData and SaveReparation to the
        /// existing-file path.
        /// </summary>
        private readonly int? _reparationId;

        private ComboBox cmbClient;
        private TextBox txtIMEI;
        private TextBox txtMarque;
        private TextBox txtModele;
        private TextBox txtPanne;
        private TextBox txtDiagnostic;
        private NumericUpDown numCoutMO;
        private NumericUpDown numDevis;
        private CheckBox chkGarantie;
        private ComboBox cmbTechnicien;
        private DateTimePicker dtpLivraisonPrevue;
        private TextBox txtObservations;
        private ComboBox cmbStatut;
        private ComboBox cmbArticle;
        private NumericUpDown numQtePiece;
        /// <summary>
        /// Filled by ChargerDossierAsync; it stays null until that load finishes or when the file
        /// is not found.
        /// </summary>
        private Core.Entities.Reparation? _reparation;

        /// <summary>
        /// Turns true after a creation, a status save or an added part, even if the dialog is then
        /// closed with Cancel, so the caller can refresh.
        /// </summary>
        public bool Saved { get; private set; } = false;

        public FormReparation(ReparationService reparationService,
            ClientService clientService, int? reparationId = null)
        {
            _reparationService = reparationService;
            _clientService = clientService;
            _reparationId = reparationId;
            // BuildUI must run first because LoadComboData fills combos that BuildUI creates;
            // LoadComboData is async void, so the constructor returns before the data arrives.
            BuildUI();
            LoadComboData();
        }

        private void BuildUI()
        {
            Text = _reparationId == null
                ? "Nouveau dossier de reparation" : "Modifier la reparation";
            ClientSize = new Size(700, 600);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = UIHelper.ContentBg;

            Controls.Add(UIHelper.MakeLabel(
                _reparationId == null ? "Nouveau dossier SAV" : "Modifier reparation",
                20, 12, bold: true, fontSize: 14));

            // Section Client + Appareil
            var sec1 = UIHelper.MakeFormSection("Client et Appareil", 15, 45, 670, 200);
            // x is the label column and xV the value column; yPos is the row top inside the
            // section and advances 40 pixels per row.
            int x = 15, xV = 140, yPos = 38;

            sec1.Controls.Add(UIHelper.MakeFieldLabel("CLIENT *", x, yPos + 4));
            cmbClient = UIHelper.MakeCombo(xV, yPos, 300);
            sec1.Controls.Add(cmbClient);
            var btnNewClient = UIHelper.MakeOutlineButton("+ Nouveau", xV + 310, yPos, 100, UIHelper.Green);
            btnNewClient.Size = new Size(100, 30);
            btnNewClient.Click += (s, e) =>
            {
                // Le client enregistré rejoint la liste.
                using var fiche = new Clients.FormClient(_clientService);
                fiche.ShowDialog(this);
                // LoadComboData selects index 0 again after refilling, so the first client ends up
                // selected, not necessarily the one just created; the button sits in sec1, which
                // is disabled for existing files, so this runs only for new ones.
                if (fiche.Saved) LoadComboData();
            };
            sec1.Controls.Add(btnNewClient);
            yPos += 40;

            sec1.Controls.Add(UIHelper.MakeFieldLabel("IMEI", x, yPos + 4));
            txtIMEI = UIHelper.MakeTextBox(xV, yPos, 200, "Numero IMEI");
            sec1.Controls.Add(txtIMEI);
            yPos += 40;

            sec1.Controls.Add(UIHelper.MakeFieldLabel("MARQUE", x, yPos + 4));
            txtMarque = UIHelper.MakeTextBox(xV, yPos, 200, "");
            sec1.Controls.Add(txtMarque);
            sec1.Controls.Add(UIHelper.MakeFieldLabel("MODELE", xV + 215, yPos + 4));
            txtModele = UIHelper.MakeTextBox(xV + 275, yPos, 200, "");
            sec1.Controls.Add(txtModele);
            yPos += 40;

            sec1.Controls.Add(UIHelper.MakeFieldLabel("PANNE *", x, yPos + 4));
            txtPanne = UIHelper.MakeTextBox(xV, yPos, 490, "Description de la panne");
            sec1.Controls.Add(txtPanne);
            Controls.Add(sec1);

            // Section Diagnostic + Devis
            var sec2 = UIHelper.MakeFormSection("Details reparation", 15, 255, 670, 200);
            yPos = 38;

            sec2.Controls.Add(UIHelper.MakeFieldLabel("DIAGNOSTIC", x, yPos + 4));
            txtDiagnostic = UIHelper.MakeTextBox(xV, yPos, 490, "");
            sec2.Controls.Add(txtDiagnostic);
            yPos += 40;

            sec2.Controls.Add(UIHelper.MakeFieldLabel("COUT MAIN OEU.", x, yPos + 4));
            numCoutMO = UIHelper.MakeNumeric(xV, yPos, 150, 0, 999999999, 0);
            sec2.Controls.Add(numCoutMO);
            sec2.Controls.Add(UIHelper.MakeFieldLabel("MONTANT DEVIS", xV + 170, yPos + 4));
            numDevis = UIHelper.MakeNumeric(xV + 290, yPos, 150, 0, 999999999, 0);
            sec2.Controls.Add(numDevis);
            yPos += 40;

            sec2.Controls.Add(UIHelper.MakeFieldLabel("LIVR. PREVUE", x, yPos + 4));
            dtpLivraisonPrevue = new DateTimePicker
            {
                Font = new Font("Segoe UI", 10f),
                Size = new Size(200, 30),
                Location = new Point(xV, yPos),
                Format = DateTimePickerFormat.Short,
                Value = DateTime.Now.AddDays(3)
            };
            sec2.Controls.Add(dtpLivraisonPrevue);
            chkGarantie = new CheckBox
            {
                Text = "Sous garantie",
                Font = new Font("Segoe UI", 10f),
                Location = new Point(xV + 220, yPos + 2),
                AutoSize = true
            };
            sec2.Controls.Add(chkGarantie);
            yPos += 40;

            sec2.Controls.Add(UIHelper.MakeFieldLabel("OBSERVATIONS", x, yPos + 4));
            txtObservations = UIHelper.MakeTextBox(xV, yPos, 490, "");
            sec2.Controls.Add(txtObservations);
            Controls.Add(sec2);

            // Boutons
            var btnSave = UIHelper.MakeButton("ENREGISTRER", 400, 480, 140, UIHelper.Blue);
            btnSave.Click += async (s, e) => await SaveReparation();
            Controls.Add(btnSave);
            var btnCancel = UIHelper.MakeOutlineButton("ANNULER", 550, 480, 130, UIHelper.Red);
            btnCancel.Click += (s, e) => Close();
            Controls.Add(btnCancel);

            // New files stop here, so cmbStatut, cmbArticle and numQtePiece stay null; the code
            // that uses them runs only when _reparationId is set.
            if (_reparationId == null) return;
            // Existing file: what was typed at drop-off stays read-only; status and parts follow.
            sec1.Enabled = sec2.Enabled = false;
            var sec3 = UIHelper.MakeFormSection("Suivi", 15, 465, 670, 120);
            sec3.Controls.Add(UIHelper.MakeFieldLabel("STATUT", x, 42));
            cmbStatut = UIHelper.MakeCombo(xV, 38, 200);
            // Offers every value of the enum, whatever the current status is.
            foreach (StatutReparation statut in Enum.GetValues(typeof(StatutReparation)))
                cmbStatut.Items.Add(statut);
            sec3.Controls.Add(cmbStatut);
            sec3.Controls.Add(UIHelper.MakeFieldLabel("PIECE", x, 82));
            cmbArticle = UIHelper.MakeCombo(xV, 78, 300);
            sec3.Controls.Add(cmbArticle);
            numQtePiece = UIHelper.MakeNumeric(xV + 310, 78, 60, 1, 9999, 0);
            sec3.Controls.Add(numQtePiece);
            var btnPiece = UIHelper.MakeOutlineButton("+ Ajouter", xV + 380, 78, 100, UIHelper.Green);
            btnPiece.Size = new Size(100, 30);
            btnPiece.Click += async (s, e) => await AjouterPiece();
            sec3.Controls.Add(btnPiece);
            Controls.Add(sec3);
            // sec3 spans 465 to 585, so the buttons move to 600 and the client area grows from 600
            // to 650 to keep them visible.
            ClientSize = new Size(700, 650);
            btnSave.Top = btnCancel.Top = 600;
        }

        /// <summary>
        /// async void, so exceptions from loading (including from ChargerDossierAsync) must be
        /// caught here or they would escape to the UI thread.
        /// </summary>
        private async void LoadComboData()
        {
            try
            {
                var clients = await _clientService.GetAllAsync();
                cmbClient.Items.Clear();
                foreach (var client in clients)
                    cmbClient.Items.Add(new Articles.ComboItem(client.Id, $"{client.Nom} {client.Prenom} - {client.Telephone}"));
                // With no clients nothing is selected, and SaveReparation then refuses to create
                // the file.
                if (cmbClient.Items.Count > 0) cmbClient.SelectedIndex = 0;
                // Runs after the client list is filled so that the file's client can be matched
                // against it.
                if (_reparationId != null) await ChargerDossierAsync();
            }
            catch (Exception ex) { UIHelper.ShowError(this, "Erreur chargement : " + ex.Message); }
        }

        private async Task ChargerDossierAsync()
        {
            // The form is opened from the list of files in progress, which is where it is found.
            _reparation = (await _reparationService.GetEnCoursAsync()).FirstOrDefault(r => r.Id == _reparationId);
            // A file missing from the in-progress list is reported as not found and the dialog
            // closes.
            if (_reparation == null) { UIHelper.ShowError(this, "Dossier introuvable."); Close(); return; }
            Text += " " + _reparation.NumeroDossier;
            // No break: the last item whose Id matches wins; if none matches, the first client set
            // above stays selected.
            foreach (Articles.ComboItem item in cmbClient.Items)
                if (item.Id == _reparation.ClientId) cmbClient.SelectedItem = item;
            txtIMEI.Text = _reparation.NumeroIMEI ?? "";
            txtMarque.Text = _reparation.MarqueAppareil;
            txtModele.Text = _reparation.ModeleAppareil;
            txtPanne.Text = _reparation.DescriptionPanne;
            txtDiagnostic.Text = _reparation.Diagnostic ?? "";
            // Assigning a value outside the control's minimum or maximum throws, and the catch in
            // LoadComboData shows it.
            numCoutMO.Value = _reparation.CoutMainOeuvre;
            numDevis.Value = _reparation.MontantDevis;
            chkGarantie.Checked = _reparation.SousGarantie;
            if (_reparation.DateLivraisonPrevue.HasValue) dtpLivraisonPrevue.Value = _reparation.DateLivraisonPrevue.Value;
            txtObservations.Text = _reparation.Observations ?? "";

            // ArticleService comes from the program's container, not the constructor; each item
            // shows the designation with the stock at load time, e.g. "Ecran (12)", and is not
            // refreshed after a part is added.
            var articles = await Program.ServiceProvider.GetRequiredService<ArticleService>().GetAllAsync();
            foreach (var article in articles)
                cmbArticle.Items.Add(new Articles.ComboItem(article.Id, $"{article.Designation} ({article.StockActuel})"));
            // Set last; the boxed enum matches the item added in BuildUI by value equality.
            cmbStatut.SelectedItem = _reparation.Statut;
        }

        /// <summary>
        /// Needs a loaded file and a selected article; the quantity comes from numQtePiece.
        /// </summary>
        private async Task AjouterPiece()
        {
            if (_reparation == null) return;
            if (cmbArticle.SelectedItem is not Articles.ComboItem piece)
            { UIHelper.ShowError(this, "Selectionnez une piece."); return; }
            try
            {
                // Falls back to user id 1 when no user is connected.
                int userId = Program.ServiceProvider.GetRequiredService<AuthService>().UtilisateurConnecte?.Id ?? 1;
                await _reparationService.AjouterPieceAsync(_reparation.Id, piece.Id, (int)numQtePiece.Value, userId);
                Saved = true;
                // The parts cost is read from the _reparation instance loaded at open.
                UIHelper.ShowSuccess(this, $"Piece ajoutee. Cout pieces : {_reparation.CoutPieces:N0}");
            }
            catch (Exception ex) { UIHelper.ShowError(this, ex.Message); }
        }

        /// <summary>
        /// Two paths: an existing file only saves its status; a new one is validated, then created.
        /// </summary>
        private async Task SaveReparation()
        {
            if (_reparationId != null)
            {
                if (_reparation == null) return;
                try
                {
                    // Unboxing an empty selection throws, and the catch below reports it.
                    var statut = (StatutReparation)cmbStatut.SelectedItem;
                    // The service is called only when the status differs; an unchanged status
                    // still marks Saved and closes.
                    if (statut != _reparation.Statut)
                        await _reparationService.ChangerStatutAsync(_reparation.Id, statut);
                    Saved = true;
                    UIHelper.ShowSuccess(this, "Dossier " + _reparation.NumeroDossier + " : " + statut);
                    Close();
                }
                catch (Exception ex) { UIHelper.ShowError(this, ex.Message); }
                return;
            }
            // Only the client and the fault description are required; every other field may stay
            // empty.
            if (cmbClient.SelectedItem == null)
            { UIHelper.ShowError(this, "Selectionnez un client."); return; }
            if (string.IsNullOrWhiteSpace(txtPanne.Text))
            { UIHelper.ShowError(this, "Decrivez la panne."); return; }

            try
            {
                // NumeroDossier is not set here; the success message reads it from rep after
                // CreerDossierAsync.
                var rep = new Core.Entities.Reparation
                {
                    ClientId = ((Articles.ComboItem)cmbClient.SelectedItem).Id,
                    NumeroIMEI = txtIMEI.Text,
                    MarqueAppareil = txtMarque.Text,
                    ModeleAppareil = txtModele.Text,
                    DescriptionPanne = txtPanne.Text,
                    Diagnostic = txtDiagnostic.Text,
                    CoutMainOeuvre = numCoutMO.Value,
                    MontantDevis = numDevis.Value,
                    SousGarantie = chkGarantie.Checked,
                    DateLivraisonPrevue = dtpLivraisonPrevue.Value,
                    Observations = txtObservations.Text
                };
                await _reparationService.CreerDossierAsync(rep);
                // Set before Close so the caller sees true once ShowDialog returns; on an
                // exception the dialog stays open with Saved unchanged.
                Saved = true;
                UIHelper.ShowSuccess(this, "Dossier " + rep.NumeroDossier + " cree !");
                Close();
            }
            catch (Exception ex) { UIHelper.ShowError(this, ex.Message); }
        }
    }
}
