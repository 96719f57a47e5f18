// Stand-in for the ADLX binding's enums (not in the tree). Compiled into PlatformControl.
// ADLX_RESULT: the wrappers cast ADLXPINVOKE's int results to it; ADLX_OK is success. The other
// enums only pass through the wrappers as int (no code in the tree names a member), so they
// declare none.

public enum ADLX_RESULT {
  ADLX_OK = 0,
  ADLX_FAIL,
  ADLX_INVALID_ARGS,
  ADLX_UNKNOWN_INTERFACE,
  ADLX_NOT_FOUND,
  ADLX_NOT_SUPPORTED
}

public enum ADLX_ANISOTROPIC_FILTERING_LEVEL {
}

public enum ADLX_ANTI_ALIASING_LEVEL {
}

public enum ADLX_ANTI_ALIASING_METHOD {
}

public enum ADLX_ANTI_ALIASING_MODE {
}

public enum ADLX_TESSELLATION_LEVEL {
}

public enum ADLX_TESSELLATION_MODE {
}

public enum ADLX_WAIT_FOR_VERTICAL_REFRESH_MODE {
}
