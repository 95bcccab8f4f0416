/*
 * Looks for files under one fixed ProgramData directory and its subfolders and reports what it
 * finds. Scan lists every file matching SobFoxText.SearchPattern, hashes each with SHA-256 and
 * records whether its name is in kKnownFileNames; a name match only changes the reason text, since
 * any file found counts as a detection. IsSobFoxDetected gives the same yes or no answer without
 * opening the files, and BuildReport turns Scan's list into plain text. Errors yield an empty
 * list, false, or a read-error text in place of a hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IXNORIA
{
    /// <summary>
    /// Utilitário para detetar artefatos do SobFox em ProgramData.
    /// </summary>
    public static class SobFoxChecker
    {
        /// <summary>
        /// Absolute path, so only this exact location is searched.
        /// </summary>
        private const String kSobFoxDirectory = "C:\\ProgramData\\GoogleLSC\\DLC";

        /// <summary>
        /// Matched against the bare file name only, ignoring case and the subfolder it was found
        /// in.
        /// </summary>
        private static readonly HashSet<String> kKnownFileNames = new HashSet<String>(StringComparer.OrdinalIgnoreCase)
        {
            AmbienteAuraGoleiro.VinculoBorderFlanco,
            RedeNexoMompride.ConectorTarefaLaudo,
            AuxilioMoldeAgenda.ContextoRotaFrame,
            AliadoProvaCaneca.PortalArcoPauta,
            PublicoMomentum.CorredorForcaSinal,
            ConselhoAmbienteBilheteria.RuaFivelGalho,
            PlacarLaudoArco.FilaAnelDecreto,
            FiasconSmellTosse.ModalTampoNotificacao,
            GeradorReciboFilial.AgenteGriloChave,
            EstudoQuarzieHumor.PusaPetroliS,
            ConductoTeoremaMuseu.CorredorEixoSignal,
            ArteBispoHuno.CiclentosS,
            RegistroFaseRampa.LaboratorioFilialBola,
            ArmazenaBlevEspasmo.LabFilialBlev,
            AutenticoFilheBlev.Base3MainS,
            ViciadoRemitenteTatuagem.LoggersS
        };

        /// <summary>
        /// One record per file found, filled in by Scan.
        /// </summary>
        public sealed class SobFoxDetection
        {
            public String FilePath;
            public String FileName;
            public String Sha256;
            public String Reason;
        }

        public static List<SobFoxDetection> Scan()
        {
            List<SobFoxDetection> hits = new List<SobFoxDetection>();

            try
            {
                if (!Directory.Exists(kSobFoxDirectory))
                    return hits;

                // Includes all subfolders; if enumeration throws, the outer catch returns an empty
                // list, since no file was added yet.
                String[] files = Directory.GetFiles(kSobFoxDirectory, SobFoxText.SearchPattern, SearchOption.AllDirectories);
                foreach (String path in files)
                {
                    // A failure on one file drops only that file from the results.
                    try
                    {
                        String name = Path.GetFileName(path);
                        Boolean nameMatch = kKnownFileNames.Contains(name);
                        // A file that cannot be read still produces a detection, with the
                        // read-error text as its hash.
                        String sha = ComputeSha256(path);

                        hits.Add(new SobFoxDetection
                        {
                            FilePath = path,
                            FileName = name,
                            Sha256 = sha,
                            Reason = nameMatch ? SobFoxText.KnownFileNameReason : SobFoxText.FileInFolderReason
                        });
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return hits;
        }

        /// <summary>
        /// True as soon as at least one matching file exists, the same case Scan would report, but
        /// nothing is hashed.
        /// </summary>
        public static Boolean IsSobFoxDetected()
        {
            try
            {
                if (!Directory.Exists(kSobFoxDirectory))
                    return false;

                String[] files = Directory.GetFiles(kSobFoxDirectory, SobFoxText.SearchPattern, SearchOption.AllDirectories);
                return files.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Empty for a null or empty list; otherwise three header lines, a blank line, then four
        /// labelled lines plus a blank line per detection, with the final Trim removing the
        /// trailing blank lines.
        /// </summary>
        public static String BuildReport(List<SobFoxDetection> detections)
        {
            if (detections == null || detections.Count == 0)
                return String.Empty;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(SobFoxText.ReportHeader);
            sb.AppendLine(SobFoxText.ReportFolderLine);
            sb.AppendLine(SobFoxText.ReportFileCountLabel + detections.Count.ToString());
            sb.AppendLine();

            foreach (SobFoxDetection item in detections)
            {
                sb.AppendLine(SobFoxText.ReportPathLabel + item.FilePath);
                sb.AppendLine(SobFoxText.ReportNameLabel + item.FileName);
                sb.AppendLine(SobFoxText.ReportSha256Label + item.Sha256);
                sb.AppendLine(SobFoxText.ReportReasonLabel + item.Reason);
                sb.AppendLine();
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Hashes the whole file; BitConverter gives pairs like "AB-CD", and removing the separator
        /// leaves 64 uppercase hex characters.
        /// </summary>
        private static String ComputeSha256(String path)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 sha = SHA256.Create())
                {
                    Byte[] hash = sha.ComputeHash(fs);
                    return BitConverter.ToString(hash).Replace(HexText.BitConverterSeparator, String.Empty).ToUpperInvariant();
                }
            }
            catch
            {
                return SobFoxText.ReadError;
            }
        }
    }
}
