// Namespaces that the window files name in their using lines; nothing is taken from them yet.
namespace MELVINIX { }
namespace NorvoLia { }
namespace GTA_SAPLUS { }
namespace MELVINIXInstaller.Models { }
namespace MELVINIXInstaller.Services { }
namespace MELVINIXInstaller.Utils { }
