/*
 * Builds a single-page A4 report in code. A detail band stacks, from top to bottom, a rich-text
 * header, an intro label, a title label, a four-row label/value table and a QR code. The report is
 * bound to a JSON data source that has four string properties and one calculated field. The
 * constructor runs InitializeComponent, and Dispose releases the component container that owns the
 * data source.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Drawing.Printing;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports;
using DevExpress.XtraReports.UI;

namespace TorroNix.Reports {
    public class en_2fa : DevExpress.XtraReports.UI.XtraReport {
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraReports.UI.DetailBand detail;
        private DevExpress.XtraReports.UI.XRBarCode qrCodeBarCode;
        private DevExpress.XtraReports.UI.XRTable detailsTable;
        private DevExpress.XtraReports.UI.XRTableRow tableRow2;
        private DevExpress.XtraReports.UI.XRTableCell labelCell2;
        private DevExpress.XtraReports.UI.XRTableCell valueCell2;
        private DevExpress.XtraReports.UI.XRTableRow tableRow3;
        private DevExpress.XtraReports.UI.XRTableCell labelCell3;
        private DevExpress.XtraReports.UI.XRTableCell valueCell3;
        private DevExpress.XtraReports.UI.XRTableRow tableRow4;
        private DevExpress.XtraReports.UI.XRTableCell labelCell4;
        private DevExpress.XtraReports.UI.XRTableCell valueCell4;
        private DevExpress.XtraReports.UI.XRRichText headerRichText;
        private DevExpress.XtraReports.UI.TopMarginBand topMargin;
        private DevExpress.XtraReports.UI.BottomMarginBand bottomMargin;
        private DevExpress.DataAccess.Json.JsonDataSource jsonDataSource;
        private DevExpress.XtraReports.UI.CalculatedField calculatedField;
        private DevExpress.XtraReports.UI.XRTableRow tableRow1;
        private DevExpress.XtraReports.UI.XRTableCell labelCell1;
        private DevExpress.XtraReports.UI.XRTableCell valueCell1;
        private DevExpress.XtraReports.UI.XRLabel titleLabel;
        private DevExpress.XtraReports.UI.XRLabel introLabel;

        public en_2fa() {
            this.InitializeComponent();
        }

        /// <summary>
        /// The JSON data source is created with this container, so disposing the container releases
        /// it as well.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The BeginInit/EndInit pairs bracket all property setting. In each table row, the cell
        /// weights 0.508 and 2.492 sum to 3, so of the 514.58 table width the label cell gets about
        /// 87 and the value cell about 427. The QR generator uses error-correction level H and an
        /// automatic version, so the symbol grows with the bound data. The page size of 827 by 1169
        /// in hundredths of an inch matches A4.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(en_2fa));
            DevExpress.XtraPrinting.BarCode.QRCodeGenerator qrCodeGenerator = new DevExpress.XtraPrinting.BarCode.QRCodeGenerator();
            DevExpress.DataAccess.Json.CustomJsonSource customJsonSource = new DevExpress.DataAccess.Json.CustomJsonSource();
            DevExpress.DataAccess.Json.JsonSchemaNode rootNode = new DevExpress.DataAccess.Json.JsonSchemaNode("", true, DevExpress.DataAccess.Json.JsonNodeType.Object);
            DevExpress.DataAccess.Json.JsonSchemaNode propertyNode1 = new DevExpress.DataAccess.Json.JsonSchemaNode("", true, DevExpress.DataAccess.Json.JsonNodeType.Property, typeof(string));
            DevExpress.DataAccess.Json.JsonSchemaNode propertyNode2 = new DevExpress.DataAccess.Json.JsonSchemaNode("", true, DevExpress.DataAccess.Json.JsonNodeType.Property, typeof(string));
            DevExpress.DataAccess.Json.JsonSchemaNode propertyNode3 = new DevExpress.DataAccess.Json.JsonSchemaNode("", true, DevExpress.DataAccess.Json.JsonNodeType.Property, typeof(string));
            DevExpress.DataAccess.Json.JsonSchemaNode propertyNode4 = new DevExpress.DataAccess.Json.JsonSchemaNode("", true, DevExpress.DataAccess.Json.JsonNodeType.Property, typeof(string));
            this.detail = new DevExpress.XtraReports.UI.DetailBand();
            this.titleLabel = new DevExpress.XtraReports.UI.XRLabel();
            this.introLabel = new DevExpress.XtraReports.UI.XRLabel();
            this.qrCodeBarCode = new DevExpress.XtraReports.UI.XRBarCode();
            this.detailsTable = new DevExpress.XtraReports.UI.XRTable();
            this.tableRow1 = new DevExpress.XtraReports.UI.XRTableRow();
            this.labelCell1 = new DevExpress.XtraReports.UI.XRTableCell();
            this.valueCell1 = new DevExpress.XtraReports.UI.XRTableCell();
            this.tableRow2 = new DevExpress.XtraReports.UI.XRTableRow();
            this.labelCell2 = new DevExpress.XtraReports.UI.XRTableCell();
            this.valueCell2 = new DevExpress.XtraReports.UI.XRTableCell();
            this.tableRow3 = new DevExpress.XtraReports.UI.XRTableRow();
            this.labelCell3 = new DevExpress.XtraReports.UI.XRTableCell();
            this.valueCell3 = new DevExpress.XtraReports.UI.XRTableCell();
            this.tableRow4 = new DevExpress.XtraReports.UI.XRTableRow();
            this.labelCell4 = new DevExpress.XtraReports.UI.XRTableCell();
            this.valueCell4 = new DevExpress.XtraReports.UI.XRTableCell();
            this.headerRichText = new DevExpress.XtraReports.UI.XRRichText();
            this.topMargin = new DevExpress.XtraReports.UI.TopMarginBand();
            this.bottomMargin = new DevExpress.XtraReports.UI.BottomMarginBand();
            this.jsonDataSource = new DevExpress.DataAccess.Json.JsonDataSource(this.components);
            this.calculatedField = new DevExpress.XtraReports.UI.CalculatedField();
            ((System.ComponentModel.ISupportInitialize)(this.detailsTable)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.headerRichText)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            //
            // detail
            //
            this.detail.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
                this.titleLabel,
                this.introLabel,
                this.qrCodeBarCode,
                this.detailsTable,
                this.headerRichText});
            this.detail.HeightF = 832.2917F;
            this.detail.Name = "";
            //
            // titleLabel
            //
            this.titleLabel.Borders = DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Bottom;
            this.titleLabel.Font = new DevExpress.Drawing.DXFont("", 16F, DevExpress.Drawing.DXFontStyle.Bold);
            this.titleLabel.LocationFloat = new DevExpress.Utils.PointFloat(0F, 213.4815F);
            this.titleLabel.Multiline = true;
            this.titleLabel.Name = "";
            this.titleLabel.Padding = new DevExpress.XtraPrinting.PaddingInfo(2F, 2F, 0F, 0F, 100F);
            this.titleLabel.SizeF = new System.Drawing.SizeF(627.0002F, 77.16669F);
            this.titleLabel.StylePriority.UseBorders = false;
            this.titleLabel.StylePriority.UseFont = false;
            this.titleLabel.StylePriority.UseTextAlignment = false;
            this.titleLabel.Text = "";
            this.titleLabel.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            //
            // introLabel
            //
            this.introLabel.Font = new DevExpress.Drawing.DXFont("", 12F, DevExpress.Drawing.DXFontStyle.Regular, DevExpress.Drawing.DXGraphicsUnit.Point, new DevExpress.Drawing.DXFontAdditionalProperty[] {
                new DevExpress.Drawing.DXFontAdditionalProperty("", ((byte)(0)))});
            this.introLabel.LocationFloat = new DevExpress.Utils.PointFloat(0F, 71.06947F);
            this.introLabel.Multiline = true;
            this.introLabel.Name = "";
            this.introLabel.Padding = new DevExpress.XtraPrinting.PaddingInfo(2F, 2F, 0F, 0F, 100F);
            this.introLabel.SizeF = new System.Drawing.SizeF(627.0002F, 115.625F);
            this.introLabel.StylePriority.UseFont = false;
            this.introLabel.Text = resources.GetString("");
            //
            // qrCodeBarCode
            //
            this.qrCodeBarCode.Alignment = DevExpress.XtraPrinting.TextAlignment.TopCenter;
            this.qrCodeBarCode.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] {
                new DevExpress.XtraReports.UI.ExpressionBinding("", "", "")});
            this.qrCodeBarCode.LocationFloat = new DevExpress.Utils.PointFloat(6.357829E-05F, 513.5418F);
            this.qrCodeBarCode.Module = 5F;
            this.qrCodeBarCode.Name = "";
            this.qrCodeBarCode.Padding = new DevExpress.XtraPrinting.PaddingInfo(10F, 10F, 0F, 0F, 100F);
            this.qrCodeBarCode.ShowText = false;
            this.qrCodeBarCode.SizeF = new System.Drawing.SizeF(627.0001F, 288.5417F);
            this.qrCodeBarCode.StylePriority.UseTextAlignment = false;
            qrCodeGenerator.CompactionMode = DevExpress.XtraPrinting.BarCode.QRCodeCompactionMode.Byte;
            qrCodeGenerator.ErrorCorrectionLevel = DevExpress.XtraPrinting.BarCode.QRCodeErrorCorrectionLevel.H;
            qrCodeGenerator.Version = DevExpress.XtraPrinting.BarCode.QRCodeVersion.AutoVersion;
            this.qrCodeBarCode.Symbology = qrCodeGenerator;
            this.qrCodeBarCode.TextAlignment = DevExpress.XtraPrinting.TextAlignment.BottomCenter;
            //
            // detailsTable
            //
            this.detailsTable.LocationFloat = new DevExpress.Utils.PointFloat(0F, 325.0231F);
            this.detailsTable.Name = "";
            this.detailsTable.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
                this.tableRow1,
                this.tableRow2,
                this.tableRow3,
                this.tableRow4});
            this.detailsTable.SizeF = new System.Drawing.SizeF(514.5833F, 146.8519F);
            //
            // tableRow1
            //
            this.tableRow1.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
                this.labelCell1,
                this.valueCell1});
            this.tableRow1.Name = "";
            this.tableRow1.Weight = 1.0000000173176682D;
            //
            // labelCell1
            //
            this.labelCell1.Font = new DevExpress.Drawing.DXFont("", 12F);
            this.labelCell1.Multiline = true;
            this.labelCell1.Name = "";
            this.labelCell1.Padding = new DevExpress.XtraPrinting.PaddingInfo(2F, 2F, 0F, 0F, 100F);
            this.labelCell1.StylePriority.UseFont = false;
            this.labelCell1.Text = "";
            this.labelCell1.Weight = 0.5080971465435679D;
            //
            // valueCell1
            //
            this.valueCell1.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] {
                new DevExpress.XtraReports.UI.ExpressionBinding("", "", "")});
            this.valueCell1.Font = new DevExpress.Drawing.DXFont("", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.valueCell1.Multiline = true;
            this.valueCell1.Name = "";
            this.valueCell1.Padding = new DevExpress.XtraPrinting.PaddingInfo(2F, 2F, 0F, 0F, 100F);
            this.valueCell1.StylePriority.UseFont = false;
            this.valueCell1.Text = "";
            this.valueCell1.TextFormatString = "";
            this.valueCell1.Weight = 2.4919028534564323D;
            //
            // tableRow2
            //
            this.tableRow2.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
                this.labelCell2,
                this.valueCell2});
            this.tableRow2.Name = "";
            this.tableRow2.Weight = 1.0000000173176682D;
            //
            // labelCell2
            //
            this.labelCell2.Font = new DevExpress.Drawing.DXFont("", 12F);
            this.labelCell2.Name = "";
            this.labelCell2.Padding = new DevExpress.XtraPrinting.PaddingInfo(2F, 2F, 0F, 0F, 96F);
            this.labelCell2.StylePriority.UseFont = false;
            this.labelCell2.Text = "";
            this.labelCell2.Weight = 0.5080971465435679D;
            //
            // valueCell2
            //
            this.valueCell2.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] {
                new DevExpress.XtraReports.UI.ExpressionBinding("", "", "")});
            this.valueCell2.Font = new DevExpress.Drawing.DXFont("", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.valueCell2.Name = "";
            this.valueCell2.Padding = new DevExpress.XtraPrinting.PaddingInfo(2F, 2F, 0F, 0F, 96F);
            this.valueCell2.StylePriority.UseFont = false;
            this.valueCell2.Text = "";
            this.valueCell2.Weight = 2.4919028534564323D;
            //
            // tableRow3
            //
            this.tableRow3.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
                this.labelCell3,
                this.valueCell3});
            this.tableRow3.Name = "";
            this.tableRow3.Weight = 0.9999999826823329D;
            //
            // labelCell3
            //
            this.labelCell3.Font = new DevExpress.Drawing.DXFont("", 12F);
            this.labelCell3.Name = "";
            this.labelCell3.Padding = new DevExpress.XtraPrinting.PaddingInfo(2F, 2F, 0F, 0F, 100F);
            this.labelCell3.StylePriority.UseFont = false;
            this.labelCell3.Text = "";
            this.labelCell3.Weight = 0.5080971465435679D;
            //
            // valueCell3
            //
            this.valueCell3.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] {
                new DevExpress.XtraReports.UI.ExpressionBinding("", "", "")});
            this.valueCell3.Font = new DevExpress.Drawing.DXFont("", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.valueCell3.Name = "";
            this.valueCell3.Padding = new DevExpress.XtraPrinting.PaddingInfo(2F, 2F, 0F, 0F, 100F);
            this.valueCell3.StylePriority.UseFont = false;
            this.valueCell3.Text = "";
            this.valueCell3.Weight = 2.4919028534564323D;
            //
            // tableRow4
            //
            this.tableRow4.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
                this.labelCell4,
                this.valueCell4});
            this.tableRow4.Name = "";
            this.tableRow4.Weight = 0.9999999826823329D;
            //
            // labelCell4
            //
            this.labelCell4.Font = new DevExpress.Drawing.DXFont("", 12F);
            this.labelCell4.Name = "";
            this.labelCell4.Padding = new DevExpress.XtraPrinting.PaddingInfo(2F, 2F, 0F, 0F, 100F);
            this.labelCell4.StylePriority.UseFont = false;
            this.labelCell4.Text = "";
            this.labelCell4.Weight = 0.5080971465435679D;
            //
            // valueCell4
            //
            this.valueCell4.ExpressionBindings.AddRange(new DevExpress.XtraReports.UI.ExpressionBinding[] {
                new DevExpress.XtraReports.UI.ExpressionBinding("", "", "")});
            this.valueCell4.Font = new DevExpress.Drawing.DXFont("", 12F, DevExpress.Drawing.DXFontStyle.Bold);
            this.valueCell4.Name = "";
            this.valueCell4.Padding = new DevExpress.XtraPrinting.PaddingInfo(2F, 2F, 0F, 0F, 100F);
            this.valueCell4.StylePriority.UseFont = false;
            this.valueCell4.Text = "";
            this.valueCell4.Weight = 2.4919028534564323D;
            //
            // headerRichText
            //
            this.headerRichText.LocationFloat = new DevExpress.Utils.PointFloat(0F, 0F);
            this.headerRichText.Name = "";
            this.headerRichText.Padding = new DevExpress.XtraPrinting.PaddingInfo(2F, 2F, 0F, 0F, 100F);
            this.headerRichText.SerializableRtfString = resources.GetString("");
            this.headerRichText.SizeF = new System.Drawing.SizeF(626.9999F, 49.04167F);
            this.headerRichText.StylePriority.UseTextAlignment = false;
            //
            // topMargin
            //
            this.topMargin.Name = "";
            //
            // bottomMargin
            //
            this.bottomMargin.Name = "";
            //
            // jsonDataSource
            //
            customJsonSource.Json = "";
            this.jsonDataSource.JsonSource = customJsonSource;
            this.jsonDataSource.Name = "";
            rootNode.Nodes.Add(propertyNode1);
            rootNode.Nodes.Add(propertyNode2);
            rootNode.Nodes.Add(propertyNode3);
            rootNode.Nodes.Add(propertyNode4);
            this.jsonDataSource.Schema = rootNode;
            //
            // calculatedField
            //
            this.calculatedField.DisplayName = "";
            this.calculatedField.Expression = "";
            this.calculatedField.Name = "";
            //
            // en_2fa
            //
            this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {
                this.detail,
                this.topMargin,
                this.bottomMargin});
            this.CalculatedFields.AddRange(new DevExpress.XtraReports.UI.CalculatedField[] {
                this.calculatedField});
            this.ComponentStorage.AddRange(new System.ComponentModel.IComponent[] {
                this.jsonDataSource});
            this.DataSource = this.jsonDataSource;
            this.Font = new DevExpress.Drawing.DXFont("", 9.75F);
            this.PageHeight = 1169;
            this.PageWidth = 827;
            this.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4;
            this.Version = "";
            ((System.ComponentModel.ISupportInitialize)(this.detailsTable)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.headerRichText)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
        }
    }
}
