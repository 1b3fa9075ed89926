/*
 * Base window that sets DPI scaling, font and shared colours at construction, then applies
 * design-system styling and status-label binding before raising Load.
 */
namespace WelleTro;

public class ProfessionalForm : Form
{
    protected ProfessionalForm()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new("Segoe UI", 9.5F);
        BackColor = UiDesignSystem.Canvas;
        ForeColor = UiDesignSystem.Text;
    }

    protected override void OnLoad(EventArgs e)
    {
        UiDesignSystem.ApplyToForm(this);
        UiDesignSystem.BindStatusLabelsByConvention(this);
        base.OnLoad(e);
    }
}
