// Stand-in for a COM server's coclass: a class with the import flag, so Mono treats every class
// derived from it as a COM object (created through CoCreateInstance, released with
// Marshal.ReleaseComObject), while its members stay managed code.
.assembly extern mscorlib { .publickeytoken = (B7 7A 5C 56 19 34 E0 89) .ver 4:0:0:0 }
.assembly ComServer { .ver 1:0:0:0 }
.module ComServer.dll

.class public auto ansi import ComServer.ComServer extends [mscorlib]System.Object
{
	.custom instance void [mscorlib]System.Runtime.InteropServices.GuidAttribute::.ctor(string) = (01 00 24 36 41 31 42 33 44 31 30 2D 35 43 31 45 2D 34 45 37 42 2D 39 41 32 44 2D 33 46 30 43 34 45 35 42 36 41 37 31 00 00)
	.method public hidebysig specialname rtspecialname instance void .ctor() cil managed
	{
		ldarg.0
		call instance void [mscorlib]System.Object::.ctor()
		ret
	}
}
