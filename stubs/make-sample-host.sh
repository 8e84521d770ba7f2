#!/bin/bash
# Makes a sample stand-in host folder (the machine and disks that the WMI, device, event-log and
# helper-program stand-ins read; see README, "Stand-ins") at $1, else $STANDIN_HOST, else
# $HOME/standin-host. Any disk*, machine.ini, events.log and volumes/ already there are replaced.
#   disk0  system disk, NVMe, 64 MiB GPT: EFI + basic data (C:, an NTFS boot sector only)
#   disk1  healthy NVMe card, 1 GiB MBR with one FAT32 volume E: "CARD" (its files in volumes/E/)
#   disk2  SATA card with ATA SMART (12 reallocated sectors), 256 MiB, no partition table
#   disk3  USB card whose bridge hides NVMe (no vid), WMI reliability counters only, 512 MiB
# Needs Debian's fdisk (sfdisk), dosfstools (mkfs.fat) and mtools (mcopy). Images are sparse.
set -euo pipefail

H="${1:-${STANDIN_HOST:-$HOME/standin-host}}"
for t in sfdisk mkfs.fat mcopy; do
    command -v "$t" >/dev/null || PATH="$PATH:/sbin:/usr/sbin"
    command -v "$t" >/dev/null || { echo "make-sample-host: $t is missing (apt-get install fdisk dosfstools mtools)" >&2; exit 1; }
done
mkdir -p "$H"
rm -rf "$H"/disk*.ini "$H"/disk*.img "$H/volumes"
mkdir -p "$H/volumes/E"

# disk0: the system disk. The program must refuse to touch it.
truncate -s 64M "$H/disk0.img"
sfdisk -q "$H/disk0.img" <<'EOF'
label: gpt
start=2048, size=16MiB, type=C12A7328-F81F-11D2-BA4B-00A0C93EC93B
type=EBD0A0A2-B9E5-4433-87C0-68B6B72699C7
EOF
# mkfs.fat warns that 16 MiB is small for FAT32 and that the file runs on past the partition: both meant.
mkfs.fat -F 32 --offset 2048 -n SYSTEM "$H/disk0.img" $((16 * 1024)) >/dev/null 2>&1
# Only "NTFS    " at offset 3 of partition 2's boot sector (sector 34816): enough for the stand-ins
# to name the file system; nothing reads the volume's contents through the image.
printf 'NTFS    ' | dd of="$H/disk0.img" bs=1 seek=$((34816 * 512 + 3)) conv=notrunc status=none
cat > "$H/disk0.ini" <<'EOF'
model=System NVMe SSD 64MB
bus=17
system=1
serial=SYS0000000001
firmware=1.0
pnp=SCSI\DISK&VEN_NVME&PROD_SYSTEM\4&1A2B3C4D&0&000000
vid=0x1E0F
temp=310
spare=100
spare_thres=10
used=3
hours=5120
unsafe=14
letter.2=C
label.2=System
EOF

# disk1: a healthy NVMe card with one FAT32 partition at 1 MiB, mounted as E:.
truncate -s 1G "$H/disk1.img"
echo 'start=2048, type=c' | sfdisk -q --label dos "$H/disk1.img"
mkfs.fat -F 32 --offset 2048 -n CARD "$H/disk1.img" $(((1024 - 1) * 1024)) >/dev/null
printf 'Holiday photos list\r\n1. beach.jpg\r\n2. hills.jpg\r\n' > "$H/volumes/E/notes.txt"
mkdir -p "$H/volumes/E/Documents"
printf 'Quarterly figures: 12, 15, 19\r\n' > "$H/volumes/E/Documents/report.txt"
# The same files inside the image, so the volume and its mount agree.
MTOOLS_SKIP_CHECK=1 mcopy -s -i "$H/disk1.img@@1M" "$H/volumes/E/notes.txt" "$H/volumes/E/Documents" ::/
cat > "$H/disk1.ini" <<'EOF'
model=KINGSTON SNV2S1000G
bus=17
serial=50026B7784A1C3D2
firmware=SBM02103
pnp=SCSI\DISK&VEN_NVME&PROD_KINGSTON_SNV2S10\5&2F1D8E3A&0&000000
vid=0x2646
tnvmcap=1073741824
critwarn=0
temp=308
spare=100
spare_thres=10
used=2
hours=412
unsafe=7
media=0
letter.1=E
label.1=CARD
EOF

# disk2: a SATA card that has started to reallocate sectors.
truncate -s 256M "$H/disk2.img"
cat > "$H/disk2.ini" <<'EOF'
model=SanDisk SDSSDA240G
bus=11
serial=171234801234
firmware=Z32070RL
pnp=SCSI\DISK&VEN_SANDISK&PROD_SDSSDA240G\4&3B2C1D0E&0&010000
smart=5:100:100:12,9:95:95:8760,194:67:50:33
EOF

# disk3: an NVMe card in a USB enclosure; only Windows' reliability counters are readable.
truncate -s 512M "$H/disk3.img"
cat > "$H/disk3.ini" <<'EOF'
model=Realtek RTL9210 NVME
bus=7
serial=012345678999
firmware=1.00
pnp=USBSTOR\DISK&VEN_REALTEK&PROD_RTL9210_NVME&REV_1.00\012345678999&0
rc.Wear=4
rc.Temperature=41
rc.PowerOnHours=950
rc.ReadErrorsTotal=0
rc.WriteErrorsTotal=0
rc.ReadErrorsUncorrected=0
EOF

: > "$H/events.log"
printf 'uuid=4C4C4544-0042-3510-8052-B4C04F565A32\n' > "$H/machine.ini"
echo "sample host made in $H"
