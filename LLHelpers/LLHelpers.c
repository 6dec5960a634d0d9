/* LLHelpers: the native calls of NetFSTools (006) for Linux.
 * Devices and image files are plain file descriptors: opened, read, written and closed with the
 * OS's own calls; errors are left in errno as the Win32 codes the C# side tests (see win32_error). */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <mntent.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <unistd.h>
#include <linux/fs.h>

#define EXPORT __attribute__((visibility("default")))

/* Win32 codes for the errors the callers test (ERROR_FILE_NOT_FOUND, ERROR_DISK_FULL, ...) */
static int win32_error(int e)
{
	switch (e) {
	case ENOENT: return 2;
	case EACCES: return 5;
	case EEXIST: return 80;
	case ENOSPC: return 112;
	case ENOTSUP: return 50;
	default: return e;
	}
}

static intptr_t fail(void)
{
	errno = win32_error(errno);
	return 0;
}

/* UTF-16 name (CharSet.Unicode) to a malloc'd UTF-8 string */
static char *utf8_name(const uint16_t *name)
{
	size_t n = 0, o = 0;
	while (name[n])
		n++;
	char *s = malloc(n * 3 + 1);
	for (size_t i = 0; i < n; i++) {
		uint32_t c = name[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
			c = 0x10000 + ((c - 0xD800) << 10) + (name[++i] - 0xDC00);
		if (c < 0x80)
			s[o++] = c;
		else if (c < 0x800) {
			s[o++] = 0xC0 | c >> 6;
			s[o++] = 0x80 | (c & 0x3F);
		} else if (c < 0x10000) {
			s[o++] = 0xE0 | c >> 12;
			s[o++] = 0x80 | (c >> 6 & 0x3F);
			s[o++] = 0x80 | (c & 0x3F);
		} else {
			s[o++] = 0xF0 | c >> 18;
			s[o++] = 0x80 | (c >> 12 & 0x3F);
			s[o++] = 0x80 | (c >> 6 & 0x3F);
			s[o++] = 0x80 | (c & 0x3F);
		}
	}
	s[o] = 0;
	return s;
}

static intptr_t open_name(const uint16_t *name, int flags)
{
	char *path = utf8_name(name);
	int fd = open(path, flags | O_CLOEXEC, 0644);
	free(path);
	if (fd < 0)
		errno = win32_error(errno);
	return fd;
}

/* whole transfers at an offset; 1 on success */
static int transfer(int fd, void *buf, uint64_t size, uint64_t pos, int write)
{
	while (size > 0) {
		ssize_t n = write ? pwrite(fd, buf, size, pos) : pread(fd, buf, size, pos);
		if (n < 0 && errno == EINTR)
			continue;
		if (n <= 0) {
			if (n == 0)
				errno = write ? ENOSPC : EIO;
			return fail();
		}
		buf = (char *)buf + n;
		size -= n;
		pos += n;
	}
	return 1;
}

static int file_size(int fd, int64_t *size)
{
	struct stat st;
	uint64_t bytes;
	if (fstat(fd, &st) != 0)
		return fail();
	if (S_ISBLK(st.st_mode)) {
		if (ioctl(fd, BLKGETSIZE64, &bytes) != 0)
			return fail();
		*size = bytes;
	} else
		*size = st.st_size;
	return 1;
}

/* ---- OSFileSpace, OSSlicedFileSpace ---- */

EXPORT intptr_t OpenDeviceWRO(const uint16_t *name) { return open_name(name, O_RDONLY); }

EXPORT intptr_t OpenDeviceWRW(const uint16_t *name) { return open_name(name, O_RDWR); }

EXPORT int CloseDevice(intptr_t h) { return close(h) == 0 ? 1 : fail(); }

/* sector size and count of a block device, or 512-byte sectors of a file */
EXPORT int GetDeviceGeometry(intptr_t h, uint32_t *sector_size, uint64_t *sector_count)
{
	struct stat st;
	int64_t size;
	int ssize = 512;
	if (fstat(h, &st) != 0 || !file_size(h, &size))
		return fail();
	if (S_ISBLK(st.st_mode) && ioctl(h, BLKSSZGET, &ssize) != 0)
		return fail();
	*sector_size = ssize;
	*sector_count = size / ssize;
	return 1;
}

EXPORT int ReadDevice(intptr_t h, uint64_t start_sector, uint32_t sector_count, uint32_t sector_size, void *buf)
{
	return transfer(h, buf, (uint64_t)sector_count * sector_size, start_sector * sector_size, 0);
}

EXPORT int WriteDevice(intptr_t h, uint64_t start_sector, uint32_t sector_count, uint32_t sector_size, void *buf)
{
	return transfer(h, buf, (uint64_t)sector_count * sector_size, start_sector * sector_size, 1);
}

/* ATA pass-through cannot be had here: IDENTIFY always fails */
EXPORT int WinATAReadIdentifySector(const char *device, void *buf512)
{
	(void)device;
	(void)buf512;
	errno = ENOTSUP;
	return fail();
}

/* ---- RecoverJob ---- */

EXPORT intptr_t __CreateFile(const uint16_t *name) { return open_name(name, O_WRONLY | O_CREAT | O_TRUNC); }

EXPORT int __WriteFile(intptr_t h, const void *data, uint32_t size)
{
	while (size > 0) {
		ssize_t n = write(h, data, size);
		if (n < 0 && errno == EINTR)
			continue;
		if (n <= 0)
			return fail();
		data = (const char *)data + n;
		size -= n;
	}
	return 1;
}

/* ---- WinHelpers (SegmentWriter, OSFileSpace): Win32 file calls over the same descriptors ---- */

EXPORT intptr_t WinCreateFile(const uint16_t *name, uint32_t access, uint32_t share, uint32_t disposition,
			      uint32_t flags, uint32_t *err)
{
	static const int create[] = {0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC};
	int mode = (access & 0x40000000) ? ((access & 0x80000000) ? O_RDWR : O_WRONLY) : O_RDONLY;
	(void)share;
	(void)flags;
	intptr_t fd = open_name(name, mode | (disposition < 6 ? create[disposition] : 0));
	*err = fd < 0 ? errno : 0;
	return fd;
}

EXPORT int WinCloseHandle(intptr_t h) { return CloseDevice(h); }

EXPORT int WinGetFileSizeEx(intptr_t h, int64_t *size) { return file_size(h, size); }

EXPORT int WinSetFilePointerEx(intptr_t h, int64_t distance, int64_t *new_pos, uint32_t method)
{
	off_t pos = lseek(h, distance, method == 0 ? SEEK_SET : method == 1 ? SEEK_CUR : SEEK_END);
	if (pos < 0)
		return fail();
	if (new_pos)
		*new_pos = pos;
	return 1;
}

EXPORT int WinWriteFile(intptr_t h, const void *data, uint32_t size, uint32_t *written)
{
	*written = 0;
	while (*written < size) {
		ssize_t n = write(h, (const char *)data + *written, size - *written);
		if (n < 0 && errno == EINTR)
			continue;
		if (n <= 0) {
			if (n == 0)
				errno = ENOSPC;
			return fail();
		}
		*written += n;
	}
	return 1;
}

/* files on Linux take holes without being marked: FSCTL_SET_SPARSE succeeds on any open file */
EXPORT int DeviceIoControl(intptr_t h, uint32_t code, int16_t *in, int in_size, void *out, int out_size,
			   int *returned, void *overlapped)
{
	struct stat st;
	(void)in;
	(void)in_size;
	(void)out;
	(void)out_size;
	(void)overlapped;
	*returned = 0;
	if (code != 0x000900C4) {
		errno = ENOTSUP;
		return fail();
	}
	return fstat(h, &st) == 0 ? 1 : fail();
}

/* the volume holding root; its flags say it supports sparse files (0x40) */
EXPORT int GetVolumeInformation(const char *root, char *name, int name_size, uint32_t *serial,
				uint32_t *max_component, uint32_t *flags, char *fs_name, int fs_name_size)
{
	struct statvfs vfs;
	if (statvfs(root, &vfs) != 0)
		return fail();
	if (name && name_size > 0)
		name[0] = 0;
	if (fs_name && fs_name_size > 0)
		fs_name[0] = 0;
	*serial = (uint32_t)vfs.f_fsid;
	*max_component = vfs.f_namemax;
	*flags = 0x40;
	return 1;
}

/* ---- MountPoints: the mount table's entries for a device and its partitions ---- */

struct mount_points {
	uint32_t count;
	char **dirs;
};

/* fsname is the device itself or one of its partitions (sda1, nvme0n1p1) */
static int on_device(const char *fsname, const char *device)
{
	char real[PATH_MAX];
	const char *name = realpath(fsname, real) ? real : fsname;
	size_t n = strlen(device);
	if (strncmp(name, device, n) != 0)
		return 0;
	name += n;
	if (*name == 'p' && name[1])
		name++;
	while (*name >= '0' && *name <= '9')
		name++;
	return *name == 0;
}

EXPORT void *GetDiskMountPoints(const char *device_path)
{
	char device[PATH_MAX];
	struct mount_points *mp = calloc(1, sizeof(*mp));
	FILE *table = setmntent("/proc/self/mounts", "r");
	struct mntent *e;
	if (!realpath(device_path, device))
		strncpy(device, device_path, PATH_MAX - 1);
	while (table && (e = getmntent(table))) {
		if (!on_device(e->mnt_fsname, device))
			continue;
		mp->dirs = realloc(mp->dirs, (mp->count + 1) * sizeof(char *));
		mp->dirs[mp->count++] = strdup(e->mnt_dir);
	}
	if (table)
		endmntent(table);
	return mp;
}

EXPORT void FreeDiskMountPoints(void *obj)
{
	struct mount_points *mp = obj;
	for (uint32_t i = 0; mp && i < mp->count; i++)
		free(mp->dirs[i]);
	if (mp)
		free(mp->dirs);
	free(mp);
}

EXPORT uint32_t MountPointCount(void *obj) { return ((struct mount_points *)obj)->count; }

/* a malloc'd UTF-16 copy (CharSet.Unicode); the marshaller frees it */
EXPORT uint16_t *MountPoint(void *obj, uint32_t index)
{
	struct mount_points *mp = obj;
	if (index >= mp->count)
		return NULL;
	const unsigned char *s = (const unsigned char *)mp->dirs[index];
	uint16_t *w = malloc((strlen((const char *)s) + 1) * sizeof(uint16_t));
	size_t o = 0;
	while (*s) {
		uint32_t c = *s++;
		if (c >= 0xF0) {
			c = (c & 7) << 18 | (s[0] & 0x3F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F);
			s += 3;
			c -= 0x10000;
			w[o++] = 0xD800 + (c >> 10);
			w[o++] = 0xDC00 + (c & 0x3FF);
			continue;
		}
		if (c >= 0xE0) {
			c = (c & 0xF) << 12 | (s[0] & 0x3F) << 6 | (s[1] & 0x3F);
			s += 2;
		} else if (c >= 0xC0) {
			c = (c & 0x1F) << 6 | (s[0] & 0x3F);
			s += 1;
		}
		w[o++] = c;
	}
	w[o] = 0;
	return w;
}
