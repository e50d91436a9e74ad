// Namespaces the D3D12 renderer imports; nothing in them is used yet.
namespace AudioPipeline { internal static class ImportMarker { } }
namespace AudioTransport { internal static class ImportMarker { } }
