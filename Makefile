# Builds the helper, its stand-ins and its tests into build/; `make test` also runs the tests.
XUNIT = $(HOME)/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe

.PHONY: all test
all: build/libkernel32.so build/libserialshim.so
	dotnet build tests -o build

build/lib%.so: stubs/%.c
	mkdir -p build
	gcc -shared -fPIC -O2 -Wall -o $@ $< -ldl

test: all
	xvfb-run -a mono $(XUNIT) build/SWAMIHelper2.Tests.dll -noshadow
