/*
 * Shows a startup dialog that either creates a new encrypted vault or unlocks an existing one,
 * with the mode fixed in the constructor by whether a file exists at the given path. The
 * constructor builds a scrollable content column above a button row that does not scroll.
 * AddContent adds each control as a new auto-sized row, so tab order follows the order of the
 * calls. On submit the form either checks the confirmation, then creates and saves a session, or
 * loads one with the entered password. Success closes the dialog with OK and leaves the result in
 * Session; expected failures are shown in the status label instead.
 */
using SecretsManager.Core;
using SecretsManager.Infrastructure;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SecretsManager.WinForms;

internal sealed class VaultStartupForm : Form
{
    private readonly VaultFileStore _store; private readonly VaultCryptography _crypto; private readonly string _path;
    private readonly Panel viewport; private readonly TableLayoutPanel content;
    private readonly Label explanation; private readonly Label location;
    private readonly TextBox _password=new(){UseSystemPasswordChar=true,Dock=DockStyle.Fill,AccessibleName="Master password"};
    private readonly TextBox _confirm=new(){UseSystemPasswordChar=true,Dock=DockStyle.Fill,AccessibleName="Confirm master password"};
    private readonly Label _status=new(){AutoSize=true,Dock=DockStyle.Fill,ForeColor=Color.Firebrick};
    private readonly Label _strength=new(){AutoSize=true,Dock=DockStyle.Fill,ForeColor=Color.DimGray};
    /// <summary>
    /// Decided once at construction, so if the file appears or disappears later, the form keeps
    /// working in its original mode.
    /// </summary>
    private readonly bool _isNew;
    /// <summary>
    /// Assigned only inside SubmitAsync. In create mode it is set before the save is awaited, so
    /// read it only after DialogResult is OK.
    /// </summary>
    public VaultSession? Session { get; private set; }
    public VaultStartupForm(VaultFileStore store,VaultCryptography crypto,string path)
    {
        _store=store;_crypto=crypto;_path=path;_isNew=!File.Exists(path);
        Text=_isNew?"Create Secrets Manager Vault":"Unlock Secrets Manager";
        ClientSize=_isNew?new(600,450):new(600,350);MinimumSize=new(440,300);
        StartPosition=FormStartPosition.CenterScreen;
        BackColor=Theme.Surface;FormBorderStyle=FormBorderStyle.Sizable;MaximizeBox=true;AppIcon.Apply(this);
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=Padding.Empty};
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        viewport=new Panel{Dock=DockStyle.Fill,AutoScroll=true,BackColor=Theme.Surface};
        content=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,
            ColumnCount=1,Padding=new(28,24,28,18),Margin=Padding.Empty};
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        explanation=new Label{Text=_isNew
            ?"Create a local encrypted vault. Your master password is never stored and there is no server-side reset. Losing it can make the vault and its encrypted backups unrecoverable. Use a long, unique passphrase (minimum 12 characters)."
            :"Enter your master password. Vault contents stay on this computer and are never sent to Bralavo.com.",
            AutoSize=true,Dock=DockStyle.Fill,Margin=new(3,10,3,14)};
        location=new Label{Text="Vault location: "+_path,AutoSize=true,Dock=DockStyle.Fill,ForeColor=Color.DimGray,
            Margin=new(3,14,3,3),AccessibleName="Vault location"};
        AddContent(content,Theme.Label("Secrets Manager",true));
        AddContent(content,explanation);
        AddContent(content,Theme.Label("Master password",false));AddContent(content,_password);
        if(_isNew)
        {
            AddContent(content,_strength);AddContent(content,Theme.Label("Confirm master password",false));AddContent(content,_confirm);
            // Strength feedback is wired only in create mode, and the label stays empty until the
            // first change to the password.
            _password.TextChanged+=(_,_)=>UpdateStrength();
        }
        AddContent(content,location);AddContent(content,_status);
        viewport.Controls.Add(content);
        var create=Theme.Button(_isNew?"Create vault":"Unlock",async(_,_)=>await SubmitAsync());
        var cancel=Theme.Button("Cancel",(_,_)=>{DialogResult=DialogResult.Cancel;Close();});cancel.DialogResult=DialogResult.Cancel;
        // A control pinned to the non-scrolling lower row is never clipped by the scrollable content viewport.
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,FlowDirection=FlowDirection.RightToLeft,WrapContents=false,Padding=new(18,10,18,12),BackColor=Color.White};
        buttons.Controls.Add(create);buttons.Controls.Add(cancel);
        layout.Controls.Add(viewport,0,0);layout.Controls.Add(buttons,0,1);Controls.Add(layout);
        // The fixed-width help text must wrap rather than be clipped. Recompute
        // wrapping whenever the viewport changes.
        viewport.ClientSizeChanged+=(_,_)=>ConfigureContentWidth();
        Shown+=(_,_)=>
        {
            ConfigureContentWidth();_password.Focus();
        };
        AcceptButton=create;CancelButton=cancel;
    }
    private static void AddContent(TableLayoutPanel content,Control control)
    {
        // RowCount++ yields the old count, so the first control lands in row 0 with TabIndex 0,
        // and each call adds exactly one row and one style.
        int row=content.RowCount++;
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        control.TabIndex=row;
        content.Controls.Add(control,0,row);
    }
    private void UpdateStrength()
    {
        // Example: "Abcdefghijkl!" (13 chars) gets 1 for length of at least 12, 1 for mixed case
        // and 1 for a symbol, which totals 3. A 24-character all-lowercase string also scores 3.
        var value=_password.Text;int score=(value.Length>=12?1:0)+(value.Length>=16?1:0)+(value.Length>=24?1:0)+
            (value.Any(char.IsUpper)&&value.Any(char.IsLower)?1:0)+(value.Any(c=>!char.IsLetterOrDigit(c))?1:0);
        // Scores 0 and 1 read weak, 2 reads fair, 3 reads good, and 4 or 5 read strong. Green
        // starts at 3.
        _strength.Text=score<=1?"Strength: weak — prefer a long, unique passphrase":
            (score==2?"Strength: fair — more length is recommended":(score==3?"Strength: good":"Strength: strong"));
        _strength.ForeColor=score>=3?Color.DarkGreen:Color.DarkOrange;
    }
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var bounds=Screen.FromControl(this).WorkingArea;
        // The size is capped at the working area minus 32 pixels but never below MinimumSize. On a
        // working area 400 high, the 450 create height becomes max(300,368)=368.
        int maxWidth=Math.Max(MinimumSize.Width,bounds.Width-32);
        int maxHeight=Math.Max(MinimumSize.Height,bounds.Height-32);
        Size=new(Math.Min(Width,maxWidth),Math.Min(Height,maxHeight));
        // Max(0,…) pins a form larger than the working area to its top-left corner instead of
        // pushing it off-screen.
        Location=new(bounds.Left+Math.Max(0,(bounds.Width-Width)/2),bounds.Top+Math.Max(0,(bounds.Height-Height)/2));
    }
    private async Task SubmitAsync()
    {
        // Disabling the whole form blocks a second submit or a Cancel while the load or save is
        // awaited.
        Enabled=false;_status.Text="";
        try
        {
            if(_isNew)
            {
                // Uses ArgumentException so the mismatch message reaches the status label through
                // the same catch.
                if(_password.Text!=_confirm.Text)throw new ArgumentException("The passwords do not match.");
                Session=_crypto.Create(_password.Text);await _store.SaveAsync(_path,Session,false);
            }
            else Session=await _store.LoadAsync(_path,_password.Text);
            // Reached only when the save or load completes without throwing.
            _password.Clear();_confirm.Clear();DialogResult=DialogResult.OK;Close();
        }
        catch(VaultException ex){_status.Text=ex.Message;}
        catch(ArgumentException ex){_status.Text=ex.Message;}
        catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){_status.Text="The local encrypted vault could not be safely read or written.";}
        finally{Enabled=true;_password.Clear();_confirm.Clear();}
    }
    private void ConfigureContentWidth()
    {
        // Subtracts the horizontal padding (56), the scrollbar width and 8, with a floor of 220.
        // For a 600-wide viewport and a 17-pixel bar this gives 519. Reserving the bar width keeps
        // wrapping the same whether or not the bar shows.
        int width=Math.Max(220,viewport.ClientSize.Width-content.Padding.Horizontal-SystemInformation.VerticalScrollBarWidth-8);
        // A height of 0 means no height limit, so these auto-sized labels wrap to the width and
        // grow downward.
        explanation.MaximumSize=new(width,0);location.MaximumSize=new(width,0);_status.MaximumSize=new(width,0);
    }
    /// <summary>
    /// Clears typed passwords however the form closes, including Cancel.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e){_password.Clear();_confirm.Clear();base.OnFormClosed(e);}
}
