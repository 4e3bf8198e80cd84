using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OriginsLauncher
{
    /// <summary>The launcher's window: the update's progress and the Play button.</summary>
    internal sealed class LauncherForm : Form
    {
        private readonly Config m_config;
        private readonly Settings m_settings;
        private readonly Updater m_updater;
        private readonly Label m_status = new Label { Location = new Point(24, 24), Size = new Size(432, 24) };
        private readonly Label m_detail = new Label { Location = new Point(24, 52), Size = new Size(432, 20), ForeColor = Theme.Dim };
        private readonly GoldProgress m_progress = new GoldProgress { Location = new Point(24, 84), Size = new Size(432, 14) };
        private readonly Button m_play = new Button
        {
            Text = L.S.Play, Location = new Point(336, 120), Size = new Size(120, 36), Enabled = false,
            FlatStyle = FlatStyle.Flat, BackColor = Theme.Gold, ForeColor = Theme.Back
        };
        private readonly CancellationTokenSource m_closing = new CancellationTokenSource();
        private Manifest m_manifest;

        public LauncherForm(Config config)
        {
            m_config = config;
            m_settings = Settings.Load(config);
            m_updater = new Updater(config);
            Text = L.S.Title;
            ClientSize = new Size(480, 180);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Theme.Back;
            ForeColor = Theme.Text;
            m_play.FlatAppearance.BorderColor = Theme.GoldLight;
            Controls.AddRange(new Control[] { m_status, m_detail, m_progress, m_play });
            Load += async delegate { await UpdateAsync(); };
            m_play.Click += async delegate { await PlayAsync(); };
            FormClosing += delegate { m_closing.Cancel(); };
        }

        private void Show(UpdateProgress progress)
        {
            m_status.Text = progress.Status;
            m_detail.Text = progress.Detail;
            m_progress.Value = progress.Fraction;
        }

        private async Task UpdateAsync()
        {
            try
            {
                m_manifest = await m_updater.UpdateAsync(m_settings.Language, new Progress<UpdateProgress>(Show), m_closing.Token);
                Installer.RegisterUninstall(m_config);
            }
            catch (Exception ex)
            {
                Log.Write("update failed: " + ex.GetType().Name + ": " + ex.Message);
                if (m_closing.IsCancellationRequested) return;
                Show(new UpdateProgress { Status = L.S.UpdateFailed, Detail = ex.Message, Fraction = 0 });
                m_manifest = m_updater.LoadLocalManifest();
            }
            m_play.Enabled = m_manifest != null && Installer.HasGame(m_config.InstallDir);
        }

        private async Task PlayAsync()
        {
            m_play.Enabled = false;
            try
            {
                using (GameRoute route = await GameRoute.OpenAsync(m_updater, m_manifest, m_settings.Language,
                    m_settings.Route, m_closing.Token))
                {
                    if (!route.WriteAddress(m_updater))
                    {
                        m_status.Text = L.S.NoServer;
                        return;
                    }
                    var session = new GameSession(m_config, async delegate
                    {
                        // The tunnel may have come up or gone since the last start.
                        await route.PrepareAsync();
                        route.WriteAddress(m_updater);
                        return StartGame();
                    }, null) { ShowInDiscord = DiscordPresence.Enabled(m_settings) };
                    m_status.Text = L.S.Playing;
                    await session.RunAsync();
                    m_status.Text = L.S.Ready;
                }
            }
            finally { m_play.Enabled = true; }
        }

        /// <summary>Starts Conquer.exe, or Env_DX9\Conquer.exe where that is the one there; null on failure.</summary>
        private Process StartGame()
        {
            string game = Path.Combine(m_config.InstallDir, "Conquer.exe");
            if (!File.Exists(game)) game = Path.Combine(m_config.InstallDir, "Env_DX9", "Conquer.exe");
            try
            {
                return Process.Start(new ProcessStartInfo(game, "blacknull")
                    { WorkingDirectory = m_config.InstallDir, UseShellExecute = false });
            }
            catch (Exception ex)
            {
                Log.Write("game not started: " + ex.Message);
                return null;
            }
        }
    }
}
