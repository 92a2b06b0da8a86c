/*
 * Shows a small dialog with two buttons and stores the pick in choice: 0 if the form is closed
 * without pressing either, 1 for the database, 2 for product pictures.
 */
using System;
using System.Windows.Forms;
using AutoSync.Entities;
using AutoSync.Repositories;
using AutoSync.Helpers;

namespace AutoSync.Views
{
    public partial class BackUpOptionsForm : Form
    {
        public int choice = 0;

        public BackUpOptionsForm()
        {
            InitializeComponent();
        }

        private void _backupDatabaseButton_Click(object sender, EventArgs e)
        {
            choice = 1;
            this.Close();
        }

        private void backUpProdPic_Click(object sender, EventArgs e)
        {
            choice = 2;
            this.Close();
        }
    }
}
