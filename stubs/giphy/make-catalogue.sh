#!/bin/sh
# Stand-in for the GIPHY API: remakes the catalogue of small animated WebP files that the stand-in
# serves (already committed in catalogue/; run this only to change it). Needs Debian's ffmpeg and
# webp (img2webp) packages and the DejaVu font. Runs are not byte-identical (the noisy sky differs
# by a few hundred bytes), so ids, tags and canvas sizes are what stay fixed.
#
# File names: <id>__<tag>_<tag>_....webp, id [A-Za-z0-9]+, tags [a-z0-9]+ (see Catalogue.cs).
# A <same name>.gif beside a webp is its still frame (fixed_height_still).
# catalogue/authors.txt (kept, not remade here) names each id's author: a new id needs a line there.
set -eu
cd "$(dirname "$0")"
out=catalogue
font=/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT

# make NAME SOURCE [IMG2WEBP OPTIONS...]: 4 frames of the lavfi SOURCE at 4 fps, 250 ms each.
make()
{
	name=$1; src=$2; shift 2
	rm -f "$tmp"/f*.png
	ffmpeg -hide_banner -loglevel error -f lavfi -i "$src" -frames:v 4 "$tmp/f%d.png"
	img2webp -loop 0 -d 250 "$@" "$tmp/f1.png" "$tmp/f2.png" "$tmp/f3.png" "$tmp/f4.png" -o "$out/$name.webp" >/dev/null 2>&1
}

# text COLOUR SIZE WORD TEXTCOLOUR: a coloured square with a word that wobbles sideways.
text()
{
	echo "color=c=$1:s=$2:r=4,drawtext=fontfile=$font:text=$3:fontcolor=$4:fontsize=h/3:x=(w-tw)/2+3*sin(t*6):y=(h-th)/2"
}

rm -f "$out"/*.webp "$out"/*.gif
make cat01__cat_cats_kitten_animal_animated "testsrc=s=48x48:r=4,drawtext=fontfile=$font:text=CAT:fontcolor=black:fontsize=14:x=(w-tw)/2:y=(h-th)/2" -lossy -q 60
make catdog01__cat_dog_pets_animal_animated "testsrc2=s=48x48:r=4" -lossy -q 60
make dog01__dog_dogs_puppy_puppies_animal_animated "rgbtestsrc=s=48x48:r=4,drawtext=fontfile=$font:text=DOG:fontcolor=white:fontsize=14:x=(w-tw)/2+3*sin(t*6):y=(h-th)/2" -lossy -q 60
make heart01__heart_love_red_animated "$(text pink 40x40 '♥' red)" -lossy -q 60
make star01__star_sparkle_yellow_animated "$(text navy 40x40 '★' yellow)" -lossy -q 60
make hello01__hello_hi_greeting_wordart_text_animated "$(text white 64x32 HELLO purple)" -lossy -q 60
make wow01__wow_amazing_wordart_text_animated "$(text black 64x32 WOW orange)" -lossy -q 60
make love01__love_heart_wordart_text_animated "$(text white 64x32 LOVE red)" -lossy -q 60
make beach01__beach_sand_sea_summer_background_animated "gradients=s=48x48:r=4:c0=0xf4d9a0:c1=0x2a7fd4:speed=0.05" -lossy -q 60
# Eight small numbered ones that every sticker term of searches_props.txt finds, so a random term has a second page.
for n in 1 2 3 4 5 6 7 8; do
	make mix0${n}__cat_dog_star_heart_mix "color=c=teal:s=24x24:r=4,drawtext=fontfile=$font:text=$n:fontcolor=white:fontsize=16:x=(w-tw)/2+3*sin(t*6):y=(h-th)/2" -lossy -q 60
done
# The big one (10000 bytes or more: a lossless, slightly noisy 64x36 sky) with its still GIF beside it.
make sky01__sky_clouds_blue_background_animated "gradients=s=64x36:r=4:c0=0x87ceeb:c1=0xffffff:speed=0.05,format=yuv444p,noise=alls=4:allf=t+u" -lossless
ffmpeg -hide_banner -loglevel error -f lavfi -i "gradients=s=64x36:r=4:c0=0x87ceeb:c1=0xffffff:speed=0.05,format=yuv444p,noise=alls=4:allf=t+u" -frames:v 1 "$out/sky01__sky_clouds_blue_background_animated.gif"
ls -l "$out"
du -cb "$out"/* | tail -1
