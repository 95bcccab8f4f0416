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
    internal static class VermelhoCerimoniaBadge { public const String VisualCarrosselConta = "*"; }
    internal static class DecretoIrmaoEmpreendimento { public const String CalmantePortalHistorico = "Nombre de archivo conocido de SobFox"; }
    internal static class SemanaBolaVitral { public const String HorarioFitaPortal = "Archivo presente en la carpeta de SobFox"; }
    internal static class NativoAbridorCaneta { public const String SlotFilialParede = "=== SobFox detectado ==="; }
    internal static class AbridorEnvelopeGalho { public const String RedeCaixaSorteio = "Carpeta: C:\\ProgramData\\GoogleLSC\\DLC"; }
    internal static class ClarezaAgendaNegocio { public const String CalmanteRotaBola = "Archivos encontrados: "; }
    internal static class SendasSinalPressao { public const String FilaPlacaPortaria = "Ruta: "; }
    internal static class EstandardeSetorAgenda { public const String PainelBarPortaria = "Nombre: "; }
    internal static class AprontarCataloqueJuiz { public const String FilePath = "SHA-256: "; }
    internal static class RevestirSiteDinheiro { public const String CarrosselCoachPista = "Motivo: "; }
    internal static class TraducaoPromocaoLogicaChapeu { public const String CarrosselJogadasCantada = "ERROR-AL-LEER"; }

    // Hex digests: BitConverter's separator.
    internal static class AuraOfertaConta { public const String FilaTrabalho = "-"; }

    // SelfIntegrity: messages and the system DLLs whose .text section is compared.
    internal static class AuxComodoPacotePorta { public const String LoteLeituraVincula = "Cabecera PE del launcher inválida o dañada."; }
    internal static class ComodoPortaAuxPacote { public const String VinculoPortaLote = "Sección .text del launcher modificada: {0} de {1} bytes difieren"; }
    internal static class PacoteAuxPontoRotaComodo { public const String CampoCanalPipeline = " ({0:F1}%)"; }
    internal static class CanazFreioPressaoCaneco { public const String RitmoColaComando = ", primer cambio en +0x{0:X}."; }
    internal static class WindowPontoComprimentoCodigo { public const String PortaRegistroPacoteMoldura = "{0} entradas de importación inválidas"; }
    internal static class PacoteCodigoDisparoNexo { public const String ExpiracaoCacheRota = " (tabla de importación alterada)."; }
    internal static class AmbienteAgendaEvento { public const String VelaFeixeFundo = "ntdll.dll"; public const String VelaGoleiroPortaEntrada = "kernel32.dll"; }
    internal static class WarrantySemanaFiltroBola { public const String AreaNuvemVitral = "\r\n"; }
    internal static class AuraReadyEspera { public const String VinculoChuvaPainel = "SysWOW64"; }
    internal static class VitrinePerimetroAliadoCodigo { public const String RegistroVinculoFrameComodoTarefa = "{0}: sección .text modificada en memoria, {1} de {2} bytes difieren"; }
    internal static class NervoArcoScoreLaudo { public const String VinculoFrameMuseu = " ({0:F1}%, primer cambio en +0x{1:X})."; }
}
