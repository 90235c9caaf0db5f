/*
 * A fixed-size modal form for signing in, registering or signing out through AccountService.
 * ShowMode lays out the controls from two pieces of state: whether account.User is set, in which
 * case only a sign-out button shows, and the register flag, which the second button toggles. The
 * submit button runs SubmitAsync. It calls LogoutAsync or AuthenticateAsync, closes with OK on
 * success, and otherwise shows the exception message in the label.
 */
namespace FenvaRa.Native;

internal sealed class AccountDialog : Form
{
    private readonly AccountService account;
    private readonly TextBox username = new() { PlaceholderText = "Pseudo", MaxLength = 24 };
    private readonly TextBox password = new() { PlaceholderText = "Mot de passe", UseSystemPasswordChar = true, MaxLength = 200 };
    private readonly Label message = new() { ForeColor = Color.FromArgb(189, 210, 230), AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Button submit = new() { FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(61, 151, 255), ForeColor = Color.White };
    private readonly Button switchMode = new() { FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(25, 55, 82), ForeColor = Color.White };
    /// <summary>
    /// Chooses registration over sign-in for AuthenticateAsync; switchMode flips it and then calls
    /// ShowMode to refresh the texts.
    /// </summary>
    private bool register;

    public AccountDialog(AccountService account)
    {
        this.account = account;
        // Setting the minimum and maximum to the same 490 by 350 keeps the dialog from being
        // resized.
        Text = "Compte FenvaRa"; Size = new Size(490, 350); MinimumSize = MaximumSize = Size;
        FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false; BackColor = Color.FromArgb(10, 25, 42); ForeColor = Color.White;
        Font = new Font("Segoe UI", 11);
        Controls.Add(new Label { Text = "Votre compte FenvaRa", Location = new Point(30, 24), Size = new Size(420, 37), Font = new Font("Segoe UI", 19, FontStyle.Bold) });
        message.Location = new Point(30, 68); message.Size = new Size(420, 42); Controls.Add(message);
        foreach (var control in new[] { username, password })
        {
            control.Size = new Size(420, 36); control.BackColor = Color.FromArgb(25, 55, 82); control.ForeColor = Color.White;
            control.BorderStyle = BorderStyle.FixedSingle; Controls.Add(control);
        }
        username.Location = new Point(30, 120); password.Location = new Point(30, 164);
        submit.Location = new Point(30, 214); submit.Size = new Size(420, 40); submit.FlatAppearance.BorderSize = 0;
        submit.Click += async (_, _) => await SubmitAsync(); Controls.Add(submit);
        switchMode.Location = new Point(30, 264); switchMode.Size = new Size(420, 37); switchMode.FlatAppearance.BorderSize = 0;
        switchMode.Click += (_, _) => { register = !register; ShowMode(); }; Controls.Add(switchMode);
        // AcceptButton lets Enter trigger submit; ShowMode sets the first texts from the account
        // state at construction.
        AcceptButton = submit; ShowMode();
    }

    private void ShowMode()
    {
        if (account.User is not null)
        {
            username.Visible = password.Visible = switchMode.Visible = false;
            message.Text = $"Connecté en tant que {account.User.Username}. Votre session reste active sur ce PC.";
            // With the fields hidden, the button moves up from 214 to 154 to fill the gap; the
            // other branch puts it back at 214.
            submit.Text = "Se déconnecter"; submit.Top = 154; return;
        }
        username.Visible = password.Visible = switchMode.Visible = true;
        message.Text = "Retrouvez votre progression sur Windows, Android et le site.";
        submit.Text = register ? "Créer mon compte" : "Se connecter"; submit.Top = 214;
        switchMode.Text = register ? "Déjà inscrit ? Se connecter" : "Pas encore de compte ? S’inscrire";
    }

    private async Task SubmitAsync()
    {
        // Disabling blocks a second click or Enter while the awaited call runs.
        submit.Enabled = false;
        try
        {
            if (account.User is not null) await account.LogoutAsync();
            else await account.AuthenticateAsync(username.Text.Trim(), password.Text, register);
            password.Clear(); DialogResult = DialogResult.OK; Close();
        }
        catch (Exception error) { message.Text = error.Message; password.Clear(); }
        finally { if (!IsDisposed) submit.Enabled = true; }
    }
}
