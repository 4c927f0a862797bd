/// <summary>
/// Generic callback taking three plain arguments plus a fourth by ref, which the callee may
/// reassign.
/// </summary>
internal delegate void ParameterizedCallback<T1, T2, T3, T4>(T1 p0, T2 p1, T3 p2, ref T4 p3);
