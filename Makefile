MCS = mcs -sdk:4.8
B = build
PROGRAMS = $(B)/Installer.exe $(B)/Packer.exe $(B)/libkernel32.so $(B)/BGI.exe

all: $(PROGRAMS)

$(B):
	mkdir -p $@

$(B)/Installer.exe: src/Patch/Installer.cs | $(B)
	$(MCS) -target:winexe -r:System.Windows.Forms -r:System.IO.Compression -out:$@ $<

$(B)/Packer.exe: src/Patch/Packer.cs | $(B)
	$(MCS) -r:System.IO.Compression -out:$@ $<

$(B)/libkernel32.so: stubs/kernel32.c | $(B)
	gcc -shared -fPIC -o $@ $<

$(B)/BGI.exe: stubs/BGI.cs | $(B)
	$(MCS) -out:$@ $<

test: all
	bash tests/run.sh

run: all
	rm -rf $(B)/example
	cp -r example/game $(B)/example
	cp $(B)/BGI.exe $(B)/example/
	mono $(B)/Packer.exe $(B)/Installer.exe $(B)/example/BGI_chs.exe BGI BGI.exe .bgi_chs example/patch $(B)/example
	cp $(B)/libkernel32.so $(B)/example/
	cp stubs/kernel32.config $(B)/example/BGI_chs.exe.config
	cd $(B)/example && mono BGI_chs.exe

.PHONY: all test run
