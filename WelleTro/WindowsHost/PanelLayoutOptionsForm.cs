/*
 * A modal dialog that asks how to tile several selected clips into one simultaneous multi-panel
 * view, offering three fixed grid layouts and a pixel gap between panels. The caller reads the
 * result through SelectedLayout and GapPx after the dialog closes with OK.
 */
using System.Drawing;
using System.Windows.Forms;
namespace WelleTro;
/// <summary>
/// The preselected layout depends on the clip count: 2 or fewer picks "2up", 3 to 4 picks "2x2",
/// and more picks "2x3". For example, 5 clips gives "2x3". The gap is limited to 0–40 and starts at
/// 8. Enter maps to Continue and Escape maps to Cancel.
/// </summary>
internal sealed class PanelLayoutOptionsForm:ProfessionalForm{readonly ComboBox _layout=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=150};readonly NumericUpDown _gap=new(){Minimum=0,Maximum=40,Value=8,Width=80};public PanelLayoutOptionsForm(int count){Text="Multi-panel Action Layout";Size=new Size(480,230);StartPosition=FormStartPosition.CenterParent;foreach(var item in new[]{"2up","2x2","2x3"})_layout.Items.Add(item);_layout.SelectedItem=count<=2?"2up":count<=4?"2x2":"2x3";var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(16),AutoSize=true};panel.Controls.Add(new Label{Text="Layout",AutoSize=true},0,0);panel.Controls.Add(_layout,1,0);panel.Controls.Add(new Label{Text="Gap (pixels)",AutoSize=true},0,1);panel.Controls.Add(_gap,1,1);var note=new Label{Text="Each selected clip becomes a simultaneous panel. Its panel receives a visible highlight border during the time where that original action clip occurred.",AutoSize=true,MaximumSize=new Size(420,0)};panel.Controls.Add(note,0,2);panel.SetColumnSpan(note,2);var buttons=new FlowLayoutPanel{FlowDirection=FlowDirection.RightToLeft,AutoSize=true,Dock=DockStyle.Fill};var ok=new Button{Text="Continue",AutoSize=true,DialogResult=DialogResult.OK};var cancel=new Button{Text="Cancel",AutoSize=true,DialogResult=DialogResult.Cancel};buttons.Controls.Add(ok);buttons.Controls.Add(cancel);panel.Controls.Add(buttons,0,3);panel.SetColumnSpan(buttons,2);Controls.Add(panel);AcceptButton=ok;CancelButton=cancel;}
/// <summary>
/// Falls back to "2x2" when nothing is selected.
/// </summary>
public string SelectedLayout=>_layout.SelectedItem?.ToString()??"2x2";
public int GapPx=>(int)_gap.Value;}
