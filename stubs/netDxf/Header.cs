// Stand-in for the netDxf library (header): only what DaldaVo.IO.NetDxf calls.
namespace netDxf.Header;

public enum DxfVersion { AutoCad2004 }
