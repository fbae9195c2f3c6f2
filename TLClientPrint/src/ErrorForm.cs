/*
 * A modal, always-on-top window that shows read-only, scrollable text with a Close button. Callers
 * fill the text with SetText before ShowDialog, and either the button or the Escape key, which is
 * wired as CancelButton, closes it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

public sealed class ErrorForm : Form
{
    TextBox txtAbout;
    Button btnClose;
    System.ComponentModel.IContainer components = null;
    
    public ErrorForm()
    {
        InitializeComponent();
    }
    
    public string GetText()
    {
        return this.txtAbout.Text;    
    }
    
    public void SetText(string text)
    {
        this.txtAbout.Text = text;
    }
    
    void BtnClose_Click(object sender, EventArgs e)
    {
        this.Close();
    }
    
    protected override void Dispose(bool disposing)
    {
        if(disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }
    
    #region Windows Form Designer generated code        
    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ErrorForm));
        this.txtAbout = new TextBox();
        this.btnClose = new Button();
        this.SuspendLayout();
        // 
        // txtAbout
        // 
        this.txtAbout.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtAbout.BackColor = System.Drawing.Color.White;
        this.txtAbout.Location = new System.Drawing.Point(11, 10);
        this.txtAbout.Multiline = true;
        this.txtAbout.Name = "txtAbout";
        this.txtAbout.ReadOnly = true;
        this.txtAbout.ScrollBars = System.Windows.Forms.ScrollBars.Both;
        this.txtAbout.Size = new System.Drawing.Size(629, 302);
        this.txtAbout.TabIndex = 0;
        // 
        // btnClose
        // 
        this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnClose.Location = new System.Drawing.Point(555, 321);
        this.btnClose.Name = "btnClose";
        this.btnClose.Size = new System.Drawing.Size(84, 29);
        this.btnClose.TabIndex = 1;
        this.btnClose.Text = "Close";
        this.btnClose.UseVisualStyleBackColor = true;
        this.btnClose.Click += new System.EventHandler(this.BtnClose_Click);
        // 
        // ErrorForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.CancelButton = this.btnClose;
        this.ClientSize = new System.Drawing.Size(650, 360);
        this.Controls.Add(this.btnClose);
        this.Controls.Add(this.txtAbout);
        this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
        this.Name = "AboutForm";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "AboutForm";
        this.TopMost = true;
        this.ResumeLayout(false);
        this.PerformLayout();
    }
    #endregion
}
