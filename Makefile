# Builds the updater, its Linux stand-ins (stubs/) and its tests into bin/ with Debian's Mono.
MCS = mcs -sdk:4.8
FORMS = -r:System.dll -r:System.Drawing.dll -r:System.Windows.Forms.dll
PROGRAM = bin/FirmwareUpdater.exe

all: $(PROGRAM) bin/libkernel32.so bin/libptyserial.so bin/DeviceStandIn.exe bin/UpdaterTests.dll

bin/MelmeVo.MainForm.resources: src/MainForm.resx
	mkdir -p bin
	resgen $< $@

$(PROGRAM): src/*.cs bin/MelmeVo.MainForm.resources
	$(MCS) -target:winexe -out:$@ $(FORMS) -resource:bin/MelmeVo.MainForm.resources src/*.cs

bin/libkernel32.so: stubs/kernel32.c
	mkdir -p bin
	gcc -shared -fPIC -O2 -o $@ $<

bin/libptyserial.so: stubs/ptyserial.c
	mkdir -p bin
	gcc -shared -fPIC -O2 -o $@ $< -ldl

bin/DeviceStandIn.exe: stubs/DeviceStandIn.cs
	mkdir -p bin
	$(MCS) -out:$@ $<

bin/UpdaterTests.dll: tests/*.cs $(PROGRAM)
	$(MCS) -target:library -out:$@ -pkg:nunit $(FORMS) -r:$(PROGRAM) tests/*.cs

test: all
	LD_PRELOAD=$(CURDIR)/bin/libptyserial.so timeout 900 xvfb-run -a nunit-console -noshadow -nologo bin/UpdaterTests.dll

run: all
	LD_PRELOAD=$(CURDIR)/bin/libptyserial.so mono $(PROGRAM)

clean:
	rm -rf bin TestResult.xml

.PHONY: all test run clean
