/*
 * Edits a game client's 30-byte Config.bin through a Windows Forms dialog and declares plain data
 * classes describing a client manifest: an archive with its SHA-256 and size, plus per-file paths,
 * hashes, sizes and a preserve flag. The dialog reads the file once to fill its controls. The
 * 16-bit value at offset 2 becomes a resolution choice, and the one at offset 18 becomes windowed
 * or fullscreen. On save it refuses while named game processes run. It then re-reads the file,
 * patches those two fields in a copy and swaps the copy in, keeping a timestamped backup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

sealed class ClientManifest {
    public int schema { get; set; }
    public string version { get; set; }
    public string executable { get; set; }
    public string archive { get; set; }
    public string archiveSha256 { get; set; }
    public long archiveSize { get; set; }
    public List<ClientFile> files { get; set; }
}

sealed class ClientFile {
    public string path { get; set; }
    public string sha256 { get; set; }
    public long size { get; set; }
    public bool preserve { get; set; }
}

sealed class GameSettings : Form {
    private readonly string directory;
    private readonly ComboBox resolution;
    private readonly RadioButton windowed;
    private readonly RadioButton fullscreen;
    /// <summary>
    /// Parallel to the nine combo labels by index, so choosing the sixth label, "800 × 600 · 32
    /// bits", writes code 7.
    /// </summary>
    private readonly int[] modes = { 1, 3, 4, 5, 6, 7, 8, 9, 10 };
    private readonly Label status;

    internal GameSettings(string clientDirectory) {
        directory = clientDirectory;
        Text = "WELVEREN | Configurações do jogo";
        // The 2-pixel pen is inset by 8 pixels, and the minus 17 keeps the far edges inside the
        // client area.
        Paint += (sender, e) => {
            using (var pen = new Pen(Color.FromArgb(171, 128, 62), 2)) e.Graphics.DrawRectangle(pen, 8, 8, ClientSize.Width - 17, ClientSize.Height - 17);
        };
        ClientSize = new Size(470, 330);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10);
        BackColor = Color.FromArgb(28, 19, 14);
        ForeColor = Color.WhiteSmoke;

        Controls.Add(new Label { Text = "Tela do jogo", AutoSize = true, Location = new Point(24, 20), Font = new Font("Georgia", 18) });
        Controls.Add(new Label { Text = "Resolução e cores", AutoSize = true, Location = new Point(24, 68) });
        resolution = new ComboBox();
        resolution.SetBounds(24, 96, 420, 30);
        resolution.DropDownStyle = ComboBoxStyle.DropDownList;
        resolution.Items.AddRange(new object[] { "640 × 480 · 16 bits", "1024 × 768 · 16 bits", "1280 × 1024 · 16 bits", "1600 × 1200 · 16 bits", "640 × 480 · 32 bits", "800 × 600 · 32 bits", "1024 × 768 · 32 bits", "1280 × 1024 · 32 bits", "1600 × 1200 · 32 bits" });
        Controls.Add(resolution);
        windowed = new RadioButton { Text = "Modo janela" };
        windowed.SetBounds(24, 140, 200, 28);
        Controls.Add(windowed);
        fullscreen = new RadioButton { Text = "Tela cheia" };
        fullscreen.SetBounds(244, 140, 200, 28);
        Controls.Add(fullscreen);
        status = new Label();
        status.SetBounds(24, 180, 420, 70);
        status.Text = "Feche o jogo antes de salvar. As alterações valem na próxima abertura. Um backup será criado automaticamente.";
        Controls.Add(status);
        var save = new Button { Text = "Salvar", BackColor = Color.FromArgb(214, 181, 112), ForeColor = Color.Black };
        save.FlatStyle = FlatStyle.Flat;
        save.FlatAppearance.BorderColor = Color.FromArgb(214, 181, 112);
        save.SetBounds(24, 270, 200, 38);
        Controls.Add(save);
        var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel };
        cancel.FlatStyle = FlatStyle.Flat;
        cancel.BackColor = Color.FromArgb(66, 42, 24);
        cancel.ForeColor = Color.FromArgb(236, 217, 175);
        cancel.FlatAppearance.BorderColor = Color.FromArgb(214, 181, 112);
        cancel.SetBounds(244, 270, 200, 38);
        Controls.Add(cancel);
        CancelButton = cancel;

        try {
            var bytes = ReadConfig(Path.Combine(directory, "Config.bin"));
            // If the stored code is not in modes, an extra "Atual" item is appended so the current
            // value is still shown and selected.
            int selected = Array.IndexOf(modes, BitConverter.ToInt16(bytes, 2));
            if (selected < 0) {
                resolution.Items.Add("Atual (modo " + BitConverter.ToInt16(bytes, 2) + ")");
                selected = resolution.Items.Count - 1;
            }
            resolution.SelectedIndex = selected;
            // Any nonzero value at offset 18 counts as windowed.
            windowed.Checked = BitConverter.ToInt16(bytes, 18) != 0;
            fullscreen.Checked = !windowed.Checked;
        } catch (Exception) {
            status.Text = "Config.bin não encontrado ou inválido. Confira a instalação do cliente.";
            save.Enabled = false;
        }

        save.Click += (sender, e) => {
            try {
                // Each Process object is disposed before the running check can throw.
                foreach (var name in new [] { "WELVEREN", "teste" }) {
                    var processes = Process.GetProcessesByName(name);
                    bool running = processes.Length != 0;
                    foreach (var p in processes) p.Dispose();
                    if (running) throw new InvalidOperationException("Feche o WELVEREN antes de salvar as configurações.");
                }
                string path = Path.Combine(directory, "Config.bin");
                // Re-reading at save time keeps any bytes that changed since the dialog opened,
                // other than the two fields patched here.
                var original = ReadConfig(path);
                // An index past modes means the appended "Atual" item, so the original code is
                // kept and only the window flag changes.
                short mode = resolution.SelectedIndex < modes.Length ? (short)modes[resolution.SelectedIndex] : BitConverter.ToInt16(original, 2);
                var data = UpdateConfig(original, mode, windowed.Checked);
                // The temporary file sits beside the target, as File.Replace needs both on the
                // same volume.
                string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try {
                    File.WriteAllBytes(temporary, data);
                    // The millisecond timestamp makes each backup name distinct, so saving
                    // repeatedly does not overwrite an earlier backup.
                    File.Replace(temporary, path, path + ".backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
                } finally {
                    // After a successful Replace the temporary file is gone, so this only cleans
                    // up when writing or replacing failed.
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
                MessageBox.Show(this, "Configurações salvas. Abra o jogo para aplicar.", "WELVEREN", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            } catch (Exception ex) {
                // InvalidOperationException carries the running-game message, which is shown as
                // is, while other errors get a prefix.
                status.Text = ex is InvalidOperationException ? ex.Message : "Não foi possível salvar: " + ex.Message;
            }
        };
    }

    /// <summary>
    /// Exactly 30 bytes is the only accepted size, and both the constructor and the save handler
    /// depend on this check.
    /// </summary>
    internal static byte[] ReadConfig(string path) {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length != 30) throw new InvalidDataException("Formato de configuração desconhecido.");
        return bytes;
    }

    /// <summary>
    /// Works on a clone, so the caller's array is unchanged. With mode 7 and windowed on
    /// little-endian Windows, bytes 2–3 become 07 00 and bytes 18–19 become 01 00.
    /// </summary>
    internal static byte[] UpdateConfig(byte[] original, short mode, bool windowed) {
        if (original.Length != 30) throw new InvalidDataException();
        var data = (byte[])original.Clone();
        Array.Copy(BitConverter.GetBytes(mode), 0, data, 2, 2);
        Array.Copy(BitConverter.GetBytes((short)(windowed ? 1 : 0)), 0, data, 18, 2);
        return data;
    }
}
