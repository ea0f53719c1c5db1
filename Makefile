XUNIT = $(or $(NUGET_PACKAGES),$(HOME)/.nuget/packages)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

build:
	mkdir -p bin
	gcc -shared -fPIC -o bin/libuser32.so stubs/user32.c
	ln -sf libuser32.so bin/libkernel32.so
	dotnet build tests/Tests.csproj

test: build
	xvfb-run -a mono $(XUNIT) bin/Tests.dll -noshadow

run: build
	mono bin/EditorHost.exe

.PHONY: build test run
