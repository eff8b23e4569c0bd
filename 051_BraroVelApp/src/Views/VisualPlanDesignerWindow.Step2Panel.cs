/*
 * Fills the right-hand panel for design step two, where stair, elevator, opening, storage and ramp
 * boxes are added to the plan. Each button adds a box with a preset size, and the curved ramp is
 * built here with its arc settings. Below the buttons, the panel shows the selected box's
 * inspector or a hint.
 */
using System.Windows;
using System.Windows.Controls;
using BraroVel.App.Services;
using Microsoft.Win32;

namespace BraroVel.App.Views
{
    public partial class VisualPlanDesignerWindow : Window
    {
        // ─── گام ۲ – پله، آسانسور، بازشوها ───
        private void BuildStep2Panel()
        {
            _rightPanel.Children.Add(Ui.H2("۲. پله، آسانسور و بازشوها"));
            _rightPanel.Children.Add(Ui.Muted("باکس‌ها را با ماوس جابجا کنید یا با کلیک، ابعاد و نوع آسانسور را تغییر دهید.", 12));
            _rightPanel.Children.Add(new Border { Height = 8 });
            // دکمه‌های افزودن
            var addRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Each AddBox call passes the kind, a preset width and height, and a default label.
            addRow.Children.Add(MiniAddBtn("+ پله", () => AddBox(PlanBoxKind.Stair, 4.5, 3.0, "پله")));
            addRow.Children.Add(MiniAddBtn("+ آسانسور", () => AddBox(PlanBoxKind.Elevator, 2.0, 2.0, "آسانسور")));
            addRow.Children.Add(MiniAddBtn("+ داکت/بازشو", () => AddBox(PlanBoxKind.Opening, 1.2, 1.2, "داکت")));
            addRow.Children.Add(MiniAddBtn("+ انباری", () => AddBox(PlanBoxKind.Storage, 2.0, 1.5, "انباری")));
            addRow.Children.Add(MiniAddBtn("+ رمپ مستقیم", () => AddBox(PlanBoxKind.Ramp, 3.5, 19.5, "رمپ مستقیم")));
            addRow.Children.Add(MiniAddBtn("+ رمپ قوسی/نیم‌دایره", () =>
            {
                // Undo is pushed before the box is added, so undoing returns the plan without it.
                PushUndo();
                var rampBox = new VisualBox {
                    Kind = PlanBoxKind.Ramp, X = 1.0, Y = 1.0, W = 12.0, H = 8.5, Label = "رمپ قوسی",
                    RampIsCurved = true, RampInnerRadius = 4.6, RampWidth = 3.65, RampArcDeg = 180.0,
                    StoryScope = "basement"
                };
                _plan.Boxes.Add(rampBox);
                // The new box is selected before the rebuild, so the rebuilt panel opens its
                // inspector through the check below.
                _selBox = rampBox;
                RebuildRightPanel();
                Redraw();
            }));
            _rightPanel.Children.Add(addRow);
            if (_selBox != null) AddSelectedBoxInspector();
            else _rightPanel.Children.Add(Ui.Note("برای ویرایش ابعاد یا حذف، روی یکی از باکس‌ها در پلان کلیک کنید.", Theme.Pri, Theme.PriSoft));
        }
    }
}
