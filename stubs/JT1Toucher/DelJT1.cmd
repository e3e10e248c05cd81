@echo off
rem Stand-in for the vendor's JT1 tool bundle: removes the folder that holds this file.
cd /d "%~dp0.."
rmdir /s /q "%~dp0"
