/*
 * Builds the WPF input control for one query row and keeps a shared name-to-error dictionary
 * current for the controls it validates. GetControl picks the editor from the row's QueryType.
 * Free text, selection and yes/no rows get a control named from a fresh Guid, a two-way binding to
 * the model's Text with QueryStatementValidationRule, an error handler and a custom error
 * template. These rows are registered in the dictionary through AddEntry, and an immediate
 * UpdateSource validates their starting text. Date and state rows are bound without validation and
 * are never registered. Callers call RemoveEntry when a control goes away so its key leaves the
 * shared dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.ConstrainedExecution;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Xml.Serialization;
using TorroNix.FieldManagement.Models;
using TorroNix.FileView.Models;
using MelnoTec.Common;
using MelnoTec.DMS;
using DevExpress.Xpf.Editors;

namespace TorroNix.QueryItems
{
    class InputControlFactory
    {

        /// <summary>
        /// Shared with the caller; keys are control names, values say whether that control
        /// currently has a validation error.
        /// </summary>
        private IDictionary<String, Boolean> m_errorDict;

        BrushConverter brushConverter = new BrushConverter();

        public InputControlFactory(IDictionary<String, Boolean> errorDict)
        {
            this.m_errorDict = errorDict;

        }

        /// <summary>
        /// Query types without a dedicated case, and selection or yes/no rows whose configuration
        /// fails to deserialize, all end up as a validated text box.
        /// </summary>
        public FrameworkElement GetControl(QueryStatementModel qsc)
        {
            switch (qsc.QueryType)
            {
                case QueryStatementQueryType.Date:
                    return createDate(qsc, "dd.MM.yyyy");
                case QueryStatementQueryType.DateTime:
                    return createDate(qsc, "dd.MM.yyyy HH:mm:ss");
                case QueryStatementQueryType.State:
                    return createStates(qsc);
                case QueryStatementQueryType.Selection:
                    return createSelection(qsc);
                case QueryStatementQueryType.YesNo:
                    return createYesNo(qsc);
                default:
                    return createDefault(qsc);
            }
        }


        /// <summary>
        /// Runs on validation errors raised by the bound controls; it only updates controls whose
        /// name was registered first, so registration order matters for the first validation.
        /// </summary>
        private void ctrl_TargetUpdated(object sender, ValidationErrorEventArgs e)
        {
            if (!(sender is Control)) return;

            Control ctrl = e.Source as Control;
            
            if (!m_errorDict.ContainsKey(ctrl.Name)) return;

            // Reads the error state again instead of trusting the event, so the stored flag is
            // correct whether the error was added or removed.
            Boolean b = Validation.GetHasError(ctrl);
            m_errorDict[ctrl.Name] = b;

            if (b)
            {
                // Only the first error is shown in the tooltip; the background brush switches
                // between an error colour and a normal colour.
                ctrl.ToolTip = Validation.GetErrors(ctrl)[0].ErrorContent;
                ctrl.Background = (Brush)brushConverter.ConvertFromString("#FFCB7977");
            }
            else
            {
                ctrl.ToolTip = null;
                ctrl.Background = (Brush)brushConverter.ConvertFromString("#FFF6F2CB");
            }
        }


        /// <summary>
        /// Builds the adorner that draws a 13-by-13 badge with a white "!" on a black circle beside
        /// the control, sized to the control itself.
        /// </summary>
        private ControlTemplate createErrorTemplate(Control ctrl, double offset)
        {
            ControlTemplate controlTemplate = new ControlTemplate();

            FrameworkElementFactory parent = new FrameworkElementFactory(typeof(StackPanel));
            parent.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            FrameworkElementFactory adornedElementPlaceholder = new FrameworkElementFactory(typeof(AdornedElementPlaceholder));
            // The negative right margin pulls the badge back over the control's right edge: offset
            // 5 gives a margin of -20, offset 20 gives -35.
            adornedElementPlaceholder.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, (-15 - offset), 0));

            FrameworkElementFactory ellipse = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
            ellipse.SetValue(FrameworkElement.WidthProperty, 13.0);
            ellipse.SetValue(FrameworkElement.HeightProperty, 13.0);
            ellipse.SetValue(System.Windows.Shapes.Shape.FillProperty, Brushes.Black);
            ellipse.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            ellipse.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            FrameworkElementFactory exclamation = new FrameworkElementFactory(typeof(TextBlock));
            exclamation.SetValue(TextBlock.FontSizeProperty, 9.0);
            exclamation.SetValue(TextBlock.FontWeightProperty, FontWeights.Heavy);
            exclamation.SetValue(TextBlock.ForegroundProperty, Brushes.White);
            exclamation.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            exclamation.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            exclamation.SetValue(TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Center);
            exclamation.SetValue(TextBlock.TextProperty, "!");

            FrameworkElementFactory notifier = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
            notifier.SetValue(FrameworkElement.WidthProperty, 13.0);
            notifier.SetValue(FrameworkElement.HeightProperty, 13.0);
            notifier.AppendChild(ellipse);
            notifier.AppendChild(exclamation);

            // The tooltip reads the first validation error from the control itself, not from the
            // adorner's data context.
            Binding bindingToolTip = new Binding("(Validation.Errors)[0].ErrorContent");
            bindingToolTip.Source = ctrl;
            bindingToolTip.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            notifier.SetBinding(FrameworkElement.ToolTipProperty, bindingToolTip);

            parent.AppendChild(adornedElementPlaceholder);
            parent.AppendChild(notifier);




            // Keeps the adorner panel as wide as the control so the placeholder is not clipped.
            Binding errorWidthBinding = new Binding("ActualWidth");
            errorWidthBinding.Source = ctrl;
            errorWidthBinding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            parent.SetBinding(FrameworkElement.WidthProperty, errorWidthBinding);

            

            // Height follows the control the same way as the width above.
            Binding errorHeightBinding = new Binding("ActualHeight");
            errorHeightBinding.Source = ctrl;
            errorHeightBinding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            parent.SetBinding(FrameworkElement.HeightProperty, errorHeightBinding);



            controlTemplate.VisualTree = parent;

            return controlTemplate;
        }

        /// <summary>
        /// Text box path, also used as the fallback when a selection or yes/no configuration cannot
        /// be read.
        /// </summary>
        private Control createDefault(QueryStatementModel q)
        {
            TextBox box = new TextBox();
            box = new TextBox();
            // WPF names must be valid identifiers, so the Guid's hyphens become underscores and
            // the "ctrl_" prefix avoids a leading digit.
            box.Name = "ctrl_" + Guid.NewGuid().ToString().Replace("-", "_");

            Binding b = new Binding("Text");
            b.Source = q;
            b.NotifyOnValidationError = true;
            b.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;

            ValidationRule validationRule = new QueryStatementValidationRule();
            // At CommittedValue WPF passes the BindingExpression to the rule instead of the raw
            // text, which is what QueryStatementValidationRule expects.
            validationRule.ValidatesOnTargetUpdated = true;
            validationRule.ValidationStep = ValidationStep.CommittedValue;
            b.ValidationRules.Add(validationRule);

            box.SetBinding(TextBox.TextProperty, b);

            Validation.AddErrorHandler(box, ctrl_TargetUpdated);
            Validation.SetErrorTemplate(box, createErrorTemplate(box, 5.0));


            // Registration must come before the UpdateSource below, otherwise the error handler
            // finds no key and skips the first validation result.
            AddEntry(box);

            // Pushes the starting text through validation at once, so a pre-filled invalid query
            // is flagged before the user types.
            box.GetBindingExpression(TextBox.TextProperty).UpdateSource();

            return box;
        }

        /// <summary>
        /// Overwrites any existing entry of the same name with the control's current error flag.
        /// </summary>
        internal void AddEntry(FrameworkElement ctrl)
        {
            m_errorDict[ctrl.Name] = Validation.GetHasError(ctrl);
        }

        public void RemoveEntry(FrameworkElement ctrl)
        {
            m_errorDict.Remove(ctrl.Name);
        }

        /// <summary>
        /// Date editor; it gets no validation rule and no error dictionary entry.
        /// </summary>
        private Control createDate(QueryStatementModel q, String pattern)
        {
            DateEdit edit = new DateEdit();

            edit.Mask = pattern;
            edit.AllowNullInput = false;
            edit.MaskUseAsDisplayFormat = true;
            edit.EditValueType = typeof(DateTime);

            edit.ShowWeekNumbers = true;
            if (!q.CanDateBeInFuture)
            {
                // The upper limit is the moment the control is built and does not move forward
                // while it stays open.
                edit.MaxValue = DateTime.Now;
            }

            // For an initial time the model's text is parsed with the same pattern as the mask; if
            // parsing fails, Date keeps its earlier value.
            if (q.IsInitialTime)
            {
                try
                {
                    q.Date = DateTime.ParseExact(q.Text, pattern, System.Globalization.CultureInfo.InvariantCulture);

                }
                catch (Exception)
                {

                }
            }


            Binding b = new Binding("Date");
            b.Source = q;



            edit.SetBinding(BaseEdit.EditValueProperty, b);

            // An empty binding result falls back to the current time so the editor never shows an
            // empty value.
            if (edit.EditValue == null)
                edit.EditValue = DateTime.Now;

            edit.HorizontalContentAlignment = HorizontalAlignment.Left;

            return edit;
        }

        /// <summary>
        /// State picker listing the keys of SearchViewModel.States; the chosen key is written to
        /// the model's Text and is not validated or registered.
        /// </summary>
        private Control createStates(QueryStatementModel qsm)
        {
            ComboBox combo = new ComboBox
            {
                ItemsSource = SearchViewModel.States.Keys,
                IsEditable = false
            };

            Binding bnd = new Binding("Text");
            bnd.Source = qsm;

            combo.SetBinding(ComboBox.SelectedValueProperty, bnd);

            return combo;
        }

        /// <summary>
        /// Reads the field's XML selection configuration; any failure, including a missing
        /// configuration, is logged and the row becomes a plain text box.
        /// </summary>
        private FrameworkElement createSelection(QueryStatementModel qsm)
        {
          
         
            SelectionConfiguration selectionConfiguration = null;
            try
            {
                var ser = new XmlSerializer(typeof(SelectionConfiguration));

                selectionConfiguration = (SelectionConfiguration)ser.Deserialize(new StringReader(qsm.Field.Config));
            }
            catch(Exception ex)
            {
                Logging.WriteException(ex);
                return createDefault(qsm);
            }

           
            ComboBox combo = new ComboBox
            {
                Name = "ctrl_" + Guid.NewGuid().ToString().Replace("-", "_"),
                ItemsSource = selectionConfiguration.Values,
                IsEditable = true
            };


            createSelectionBinding(combo, selectionConfiguration, qsm);

            FrameworkElement ctrl = combo;

            // Images are shown only for the two display modes that include them; other modes list
            // plain text.
            if (selectionConfiguration.DisplayMode == DisplayMode.ImageAndText || selectionConfiguration.DisplayMode == DisplayMode.ImageOnly)
            {
                combo.ItemTemplate = createImageDataTemplate(selectionConfiguration.CreateImageSourceDirectory());
            }

            // Registered after the binding helper has already run the first validation, so the
            // stored flag comes from GetHasError here rather than from the error handler.
            AddEntry(ctrl);
            return ctrl;

        }

        /// <summary>
        /// Shared by selection and yes/no combos: puts free text into the box, binds it to the
        /// model's Text with validation, and validates once.
        /// </summary>
        private void createSelectionBinding(ComboBox combo, SelectionConfiguration selectionConfiguration, QueryStatementModel qsm)
        {

       
            // A value that is not in the list is put into the combo's text directly so it still
            // appears.
            if (!selectionConfiguration.Values.Contains(qsm.Text))
            {
                combo.Text = qsm.Text;
            }


            Binding bnd = new Binding("Text") { Source = qsm, NotifyOnValidationError = true, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
            ValidationRule validationRule = new QueryStatementValidationRule() { ValidatesOnTargetUpdated = true, ValidationStep = ValidationStep.CommittedValue };
            bnd.ValidationRules.Add(validationRule);

            combo.SetBinding(ComboBox.TextProperty, bnd);

            Validation.AddErrorHandler(combo, ctrl_TargetUpdated);
            // The larger offset moves the badge further left than for a text box.
            Validation.SetErrorTemplate(combo, createErrorTemplate(combo, 20.0));

            combo.GetBindingExpression(ComboBox.TextProperty).UpdateSource();
        }

        /// <summary>
        /// Item template showing a 16-pixel image looked up from the item's own text, followed by
        /// that text.
        /// </summary>
        private DataTemplate createImageDataTemplate(IDictionary<string, ImageSource> text2ImageMap)
        {
            DataTemplate dataTemplate = new DataTemplate();

            FrameworkElementFactory parent = new FrameworkElementFactory(typeof(StackPanel));
            parent.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            ImageDictConverter converter = new ImageDictConverter
            {
                Images = text2ImageMap
            };


            FrameworkElementFactory imagePart = new FrameworkElementFactory(typeof(Image));
            imagePart.SetValue(FrameworkElement.WidthProperty, 16.0);
            imagePart.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 5, 0));

            // An empty binding uses the list item itself, which ImageDictConverter uses as the key
            // into the image map.
            Binding imageBinding = new Binding();
            imageBinding.Converter = converter;
            imagePart.SetBinding(Image.SourceProperty, imageBinding);


            FrameworkElementFactory textPart = new FrameworkElementFactory(typeof(TextBlock));
            textPart.SetBinding(TextBlock.TextProperty, new Binding());

            parent.AppendChild(imagePart);
            parent.AppendChild(textPart);

            dataTemplate.VisualTree = parent;

            return dataTemplate;
        }

        /// <summary>
        /// Yes/no picker; it uses the same configuration parsing and text box fallback as
        /// selections, but its items are the translated yes and no labels.
        /// </summary>
        private FrameworkElement createYesNo(QueryStatementModel q)
        {
            SelectionConfiguration selectionConfiguration = null;
            try
            {
                var ser = new XmlSerializer(typeof(SelectionConfiguration));

                selectionConfiguration = (SelectionConfiguration)ser.Deserialize(new StringReader(q.Field.Config));
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                return createDefault(q);
            }

            var combo = new ComboBox {
                Name = "ctrl_" + Guid.NewGuid().ToString().Replace("-", "_"),
                ItemsSource = new string[] { tr._("YesNo.Yes"), tr._("YesNo.No") },
                IsEditable = false
            };

            // The image map is re-keyed from the file names to the translated labels, so the
            // converter finds an image by the displayed text; a missing file simply gives no
            // image.
            var imageDict = selectionConfiguration.CreateImageSourceDirectory();
            var dd = new Dictionary<string, ImageSource>();
            if (imageDict.ContainsKey("yes.png"))
                dd.Add(tr._("YesNo.Yes"), imageDict["yes.png"]);
            if (imageDict.ContainsKey("no.png"))
                dd.Add(tr._("YesNo.No"), imageDict["no.png"]);


            createSelectionBinding(combo, selectionConfiguration, q);
            // The image template is applied whatever the configured display mode is.
            combo.ItemTemplate = createImageDataTemplate(dd);

            AddEntry(combo);
            return combo;
        }

        /// <summary>
        /// Checks that the model's query text parses as a search expression and returns the
        /// parser's message when it does not.
        /// </summary>
        private sealed class QueryStatementValidationRule : ValidationRule
        {

 

            public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
                BindingExpression bindingExpression = value as BindingExpression;
                // Any value that is not a BindingExpression over a QueryStatementModel passes
                // unchecked.
                if (bindingExpression != null)
                {
                    QueryStatementModel qsm = bindingExpression.DataItem as QueryStatementModel;
                    if (qsm != null)
                    {
                        try
                        {
                            String str = qsm.Text;

                            // Null or empty text always counts as valid; only SearchException
                            // makes the result invalid, and other exceptions are not caught here.
                            if (!string.IsNullOrEmpty(str))
                            {
                                Dictionary<String, SearchExpression> debug = new Dictionary<string, SearchExpression>();
                                SearchExpression.Var.Process(str, ref debug, false, true, false);
                            }
                        }
                        catch (SearchException e)
                        {
                            return new ValidationResult(false, QueryExceptionMessageHelper.GetMessage(e.Code, e.Message));
                        }
                    }
                }

                return new ValidationResult(true, String.Empty);
            }
        }
    }
}
