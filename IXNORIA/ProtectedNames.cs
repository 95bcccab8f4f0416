using System;

namespace IXNORIA
{
    // Holders of the constants read by SobFoxChecker, SelfIntegrity and StringProtector.
    // The SobFox artefact file names are not revealed by anything in this repository: they are left
    // empty here, to be filled from the real detection data, rather than invented.
    internal static class AmbienteAuraGoleiro { public const String VinculoBorderFlanco = ""; }
    internal static class RedeNexoMompride { public const String ConectorTarefaLaudo = ""; }
    internal static class AuxilioMoldeAgenda { public const String ContextoRotaFrame = ""; }
    internal static class AliadoProvaCaneca { public const String PortalArcoPauta = ""; }
    internal static class PublicoMomentum { public const String CorredorForcaSinal = ""; }
    internal static class ConselhoAmbienteBilheteria { public const String RuaFivelGalho = ""; }
    internal static class PlacarLaudoArco { public const String FilaAnelDecreto = ""; }
    internal static class FiasconSmellTosse { public const String ModalTampoNotificacao = ""; }
    internal static class GeradorReciboFilial { public const String AgenteGriloChave = ""; }
    internal static class EstudoQuarzieHumor { public const String PusaPetroliS = ""; }
    internal static class ConductoTeoremaMuseu { public const String CorredorEixoSignal = ""; }
    internal static class ArteBispoHuno { public const String CiclentosS = ""; }
    internal static class RegistroFaseRampa { public const String LaboratorioFilialBola = ""; }
    internal static class ArmazenaBlevEspasmo { public const String LabFilialBlev = ""; }
    internal static class AutenticoFilheBlev { public const String Base3MainS = ""; }
    internal static class ViciadoRemitenteTatuagem { public const String LoggersS = ""; }

    // SobFoxChecker: search pattern, reasons and report lines.
    internal static class SobFoxText
    {
        public const String SearchPattern = "*";
        public const String KnownFileNameReason = "Nombre de archivo conocido de SobFox";
        public const String FileInFolderReason = "Archivo presente en la carpeta de SobFox";
        public const String ReportHeader = "=== SobFox detectado ===";
        public const String ReportFolderLine = "Carpeta: C:\\ProgramData\\GoogleLSC\\DLC";
        public const String ReportFileCountLabel = "Archivos encontrados: ";
        public const String ReportPathLabel = "Ruta: ";
        public const String ReportNameLabel = "Nombre: ";
        public const String ReportSha256Label = "SHA-256: ";
        public const String ReportReasonLabel = "Motivo: ";
        public const String ReadError = "ERROR-AL-LEER";
    }

    // Hex digests: BitConverter's separator.
    internal static class HexText { public const String BitConverterSeparator = "-"; }

    // SelfIntegrity: messages and the system DLLs whose .text section is compared.
    internal static class SelfIntegrityText
    {
        public const String InvalidPeHeader = "Cabecera PE del launcher inválida o dañada.";
        public const String TextSectionModified = "Sección .text del launcher modificada: {0} de {1} bytes difieren";
        public const String PercentSuffix = " ({0:F1}%)";
        public const String FirstChangeSuffix = ", primer cambio en +0x{0:X}.";
        public const String InvalidImportEntries = "{0} entradas de importación inválidas";
        public const String ImportTableAltered = " (tabla de importación alterada).";
        public const String Ntdll = "ntdll.dll";
        public const String Kernel32 = "kernel32.dll";
        public const String FindingSeparator = "\r\n";
        public const String SysWow64 = "SysWOW64";
        public const String SystemDllTextSectionModified = "{0}: sección .text modificada en memoria, {1} de {2} bytes difieren";
        public const String SystemDllDiffSuffix = " ({0:F1}%, primer cambio en +0x{1:X}).";
    }
}
