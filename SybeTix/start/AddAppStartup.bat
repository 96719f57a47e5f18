@echo off
rem Console mode without Windows' Xbox mode (OnboardingSettingsApplier, run elevated): ObdaVel
rem starts at every sign-in, elevated, from the install folder above this one.
schtasks /create /tn "ObdaVel" /tr "\"%~dp0..\ObdaVel.exe\"" /sc onlogon /rl highest /f
