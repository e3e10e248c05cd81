' Stand-in for the vendor's JT1 hardware-reset tool, whose program and drivers cannot be had.
' JT1.vbs [/on | /off]: in place of the hardware, appends the request (a reset when no argument is
' given) as one line to JT1.log beside this file.
' JT1.vbs /del <module>: waits until no process of that name runs, then starts DelJT1.cmd, which
' removes this folder.
Option Explicit
Dim fso, shell, folder, args, request, logFile, wmi

Set fso = CreateObject("Scripting.FileSystemObject")
Set shell = CreateObject("WScript.Shell")
folder = fso.GetParentFolderName(WScript.ScriptFullName)
Set args = WScript.Arguments

If args.Count >= 2 And LCase(args(0)) = "/del" Then
    Set wmi = GetObject("winmgmts:\\.\root\cimv2")
    Do While wmi.ExecQuery("SELECT * FROM Win32_Process WHERE Name = '" & args(1) & "'").Count > 0
        WScript.Sleep 1000
    Loop
    shell.Run """" & folder & "\DelJT1.cmd""", 0, False
Else
    request = "reset"
    If args.Count > 0 Then request = args(0)
    Set logFile = fso.OpenTextFile(folder & "\JT1.log", 8, True)
    logFile.WriteLine Now & " " & request
    logFile.Close
End If
