// Temporary, for the build while the work is shared out: each block goes when its real types land.
// Nothing may remain here at the end. Keep the separator lines between blocks.

// ---- recognition
namespace Core.Services.Recognition { public class TiffPages{} public class BlankPage{} }
namespace Core.Services.Recognition { public class VulkanDevices{ public class Device{ public DeviceType Type; public object? DeviceLocalUse; } public enum DeviceType{IntegratedGpu,DiscreteGpu} public IEnumerable<Device> Enumerate()=>[]; } }
namespace Core.Services.Recognition.PpOcr { public class RapidOcrOptions{} public class RapidOcrModelSet{} public class RapidOcr{} public class TextBox{} }
namespace Core.Services.Tesseract { public class TesseractEngine{} }
// ---- licensing
namespace Core.Services.Licensing { public class LicenseService{} }
// ---- feedback
// ---- about, shortcuts
namespace Core.Views { public record AttributionInfo; public record ShortcutGroup; public record ShortcutInfo; }
// ---- document view
namespace Core.Controls { public class PageView{} public class WordHighlights{} }
// ---- home view
namespace Core.Services.Notifications { public class ToastCard{} }
// ---- AI
// ---- end
