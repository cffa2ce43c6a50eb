/*
 * A login dialog whose fields are prefilled from the saved configuration and the stored password.
 * Accedi fetches the salt and iteration count, derives a key from the password, and sends only a
 * value computed from that key, together with any 2FA code and trusted token. On success it
 * decrypts the data key, fills the static state in Rete and SessioneUtente, saves the server, the
 * user and the password choice, and closes with DialogResult.OK. When the server asks for 2FA, the
 * code field appears and the user presses Accedi again, which repeats the whole sequence.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace NorleLin;

/// <summary>
/// Prima maschera: l'indirizzo del server, l'utente e la password, eventuale
/// codice 2FA e in fondo il link se non si ha ancora un account.
/// </summary>
internal class FormAccesso : Form
{
    private TextBox glotserver = null!;
    private TextBox gloutente = null!;
    private TextBox glopassword = null!;
    private TextBox glocodice2fa = null!;
    private Label glo2faetichetta = null!;
    private CheckBox glofidati = null!;
    private CheckBox glomemorizza = null!;
    private Button glopulsante = null!;
    private Label glomessaggio = null!;

    public FormAccesso()
    {
        // If Cornice returns no icon, the form keeps its default one.
        Icon = Cornice.iconafnz() ?? Icon;
        Text = "NorleLin " + Aiuto.versionefnz();
        ClientSize = new System.Drawing.Size(380, 348);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        JsonObject cfg = Aiuto.caricacfgfnz();
        // Without a saved server, the field shows the current value of Rete.gloserver.
        glotserver = new TextBox { Left = 12, Top = 32, Width = 356, Text = cfg["server"] != null ? cfg["server"]!.ToString() : Rete.gloserver };
        gloutente = new TextBox { Left = 12, Top = 84, Width = 356, Text = cfg["utente"] != null ? cfg["utente"]!.ToString() : "", Name = "txtUsername", AccessibleName = "Utente" };
        glopassword = new TextBox { Left = 12, Top = 136, Width = 356, UseSystemPasswordChar = true, Name = "txtPassword", AccessibleName = "Password" };
        glomemorizza = new CheckBox { Text = "Memorizza password", Left = 12, Top = 164, Width = 356 };
        // The stored password is looked up only when a user was saved. A non-empty result checks
        // Memorizza, which in turn makes the form log in by itself when it is shown.
        string memorizzata = cfg["utente"] != null ? Fidato.leggipasswordfnz(glotserver.Text, gloutente.Text) : "";
        if (memorizzata.Length > 0)
        {
            glopassword.Text = memorizzata;
            glomemorizza.Checked = true;
        }

        glo2faetichetta = Aiuto.etichettafnz("Codice di verifica (app o codice di recupero):", 12, 192, 356);
        glocodice2fa = new TextBox { Left = 12, Top = 214, Width = 356 };
        glo2faetichetta.Visible = false;
        glocodice2fa.Visible = false;
        // This box sits on the same row as the button, to its right, and is shown only together
        // with the 2FA field.
        glofidati = new CheckBox { Text = "Non chiedere più su questo dispositivo", Left = 124, Top = 250, Width = 244, Visible = false };
        glopulsante = new Button { Text = "Accedi", Left = 12, Top = 248, Width = 100 };
        glopulsante.Click += async (s, e) => await entrafnz();
        glomessaggio = new Label { Left = 12, Top = 280, Width = 356, Height = 36, ForeColor = Tema.gloerrore };

        LinkLabel registrazione = new() { Text = "Non hai un account? Registrati dalla pagina web", Left = 12, Top = 320, Width = 356 };
        registrazione.Click += (s, e) => Aiuto.apriurlfnz(glotserver.Text.Replace("api.php", ""));
        Controls.Add(Aiuto.etichettafnz("Server:", 12, 10, 356));
        Controls.Add(glotserver);
        Controls.Add(Aiuto.etichettafnz("Utente:", 12, 62, 356));
        Controls.Add(gloutente);
        Controls.Add(Aiuto.etichettafnz("Password:", 12, 114, 356));
        Controls.Add(glopassword);
        Controls.Add(glomemorizza);
        Controls.Add(glo2faetichetta);
        Controls.Add(glocodice2fa);
        Controls.Add(glofidati);
        Controls.Add(glopulsante);
        Controls.Add(glomessaggio);
        Controls.Add(registrazione);
        AcceptButton = glopulsante;

        Cornice.applicafnz(this, null);

        // Password memorizzata: l'accesso parte da solo all'apertura.
        if (glomemorizza.Checked)
        {
            // Using Shown lets the form appear before the login starts.
            Shown += async (s, e) => await entrafnz();
        }
    }

    private async Task entrafnz()
    {
        // Disabling the button stops a second login from starting while one is running. The
        // finally block re-enables it on every path.
        glopulsante.Enabled = false;
        glomessaggio.ForeColor = System.Drawing.SystemColors.ControlText;
        glomessaggio.Text = "Accesso in corso...";
        try
        {
            Rete.gloserver = glotserver.Text.Trim();
            // Clearing the token means the salt request carries no token left over from an earlier
            // session.
            Rete.glotoken = "";
            string utente = gloutente.Text.Trim();
            string password = glopassword.Text;

            JsonObject sale = await Rete.chiamafnz("sale", new JsonObject { ["utente"] = utente });
            if (!Rete.okfnz(sale)) { erroreFnz(Rete.testoerrorefnz(sale)); return; }
            byte[] salebyte = Convert.FromBase64String((string)sale["sale"]!);
            int iterazioni = sale["iterazioni"]!.GetValue<int>();
            // The derivation runs on a worker thread so the form stays responsive while it works
            // through the iterations.
            byte[] derivato = await Task.Run(() => Cifratura.derivafnz(password, salebyte, iterazioni));

            // On the first attempt the code field is hidden and empty, so codice2fa is sent as an
            // empty string.
            JsonObject risposta = await Rete.chiamafnz("accedi", new JsonObject
            {
                ["utente"] = utente,
                ["auth"] = Cifratura.authfnz(derivato),
                ["codice2fa"] = glocodice2fa.Text.Trim(),
                ["tokenfidato"] = Fidato.leggifnz(Rete.gloserver, utente),
                ["fidati"] = glofidati.Checked,
                ["nomedispositivo"] = "Windows - " + Environment.MachineName
            });
            if (!Rete.okfnz(risposta))
            {
                // Serve il codice 2FA: compare il campo e ci si ferma.
                if (risposta["richiede2fa"] != null)
                {
                    // The stored trusted token is cleared, so the next attempt sends an empty one
                    // and relies on the typed code.
                    Fidato.salvafnz(Rete.gloserver, utente, "");
                    glo2faetichetta.Visible = true;
                    glocodice2fa.Visible = true;
                    glofidati.Visible = true;
                    glocodice2fa.Focus();
                }
                erroreFnz(Rete.testoerrorefnz(risposta));
                return;
            }
            byte[] chiavedati;
            try
            {
                // The data key is decrypted with a key obtained from the same derived bytes. If
                // that fails, the session is left unset.
                chiavedati = Cifratura.decifrafnz(Cifratura.chiavekekfnz(derivato), (string)risposta["chiavecifrata"]!);
            }
            catch (Exception)
            {
                erroreFnz("Chiave dati non valida.");
                return;
            }
            // A trusted token is stored only when the server returns a non-empty one.
            if (risposta["tokenfidato"] != null && !string.IsNullOrEmpty((string)risposta["tokenfidato"]!))
            {
                Fidato.salvafnz(Rete.gloserver, utente, (string)risposta["tokenfidato"]!);
            }
            Rete.glotoken = (string)risposta["token"]!;
            SessioneUtente.gloutente = utente;
            SessioneUtente.gloruolo = (string)risposta["ruolo"]!;
            SessioneUtente.glosale = salebyte;
            SessioneUtente.gloiterazioni = iterazioni;
            SessioneUtente.glochiavedati = chiavedati;
            SessioneUtente.glomaxvalori = risposta["maxvalori"]!.GetValue<int>();
            SessioneUtente.glosalvasensibili = risposta["salvasensibili"]!.GetValue<int>() == 1;
            SessioneUtente.glototpattivo = risposta["totpattivo"] != null && risposta["totpattivo"]!.GetValue<int>() == 1;
            // When the server omits them, totpattivo becomes false and limiteextra becomes 10.
            SessioneUtente.glolimiteextra = risposta["limiteextra"] != null ? risposta["limiteextra"]!.GetValue<int>() : 10;
            Aiuto.salvacfgfnz(Rete.gloserver, utente);
            // When Memorizza is unchecked, an empty string is saved. On the next opening the
            // length check then finds no stored password.
            Fidato.salvapasswordfnz(Rete.gloserver, utente, glomemorizza.Checked ? password : "");
            DialogResult = DialogResult.OK;
            Close();
        }
        finally
        {
            glopulsante.Enabled = true;
        }
    }

    private void erroreFnz(string testo)
    {
        // The color is set again because entrafnz switched it to ControlText for the progress
        // message.
        glomessaggio.ForeColor = Tema.gloerrore;
        glomessaggio.Text = testo;
    }
}
