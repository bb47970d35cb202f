#!/usr/bin/env bash
# Stand-in feed content: publishes the installer for this machine's runtime and packs it with vpk
# twice, as 1.0.0 into out/1.0.0 (the AppImage a user starts) and as 2.0.0 into feed/, which the
# stand-in server offers under https://NAME.lanvidor.com/clients/. Needs squashfs-tools.
set -euo pipefail
cd "$(dirname "$0")"
export PATH="$PATH:$HOME/.dotnet/tools"
command -v vpk >/dev/null || dotnet tool install -g vpk --version 1.2.161
case "$(uname -m)" in aarch64 | arm64) rid=linux-arm64 ;; *) rid=linux-x64 ;; esac

rm -rf out feed
dotnet publish ../src/VelopackInstaller -c Release -r "$rid" --self-contained -o out/publish
for version in 1.0.0 2.0.0; do
    output=out/$version
    [ "$version" = 2.0.0 ] && output=feed
    vpk pack --packId LanviDorInstaller --packTitle "LanviDor Installer" --packVersion "$version" \
        --runtime "$rid" --packDir out/publish --mainExe VelopackInstaller --outputDir "$output"
done
