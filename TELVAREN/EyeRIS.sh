#!/bin/sh
# Starts EyeRIS at logon on Linux: the autostart entry EyeRIS.desktop that EyeRIS writes runs it
# from the install folder /usr/local/bin/EyeRIS, and it starts "EyeRIS.exe reboot" there, as
# AutoStarter does on Windows.
cd "$(dirname "$0")" && exec mono EyeRIS.exe reboot
